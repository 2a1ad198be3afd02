// Stand-in for Windows' system SQLite (winsqlite3.dll), which SearchIndex P/Invokes. Off Windows,
// "winsqlite3.dll" resolves to the platform's own SQLite, libsqlite3.so.0 (built with FTS5).
// Compiled into the test project and the example; src/ does not change.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CalsaZa.Core.Stubs;

internal static class WinSqlite3
{
    [ModuleInitializer]
    internal static void Register()
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        NativeLibrary.SetDllImportResolver(typeof(CalsaZa.Core.Search.SearchIndex).Assembly,
            static (name, assembly, path) => name == "winsqlite3.dll"
                ? NativeLibrary.Load("libsqlite3.so.0")
                : IntPtr.Zero);
    }
}
