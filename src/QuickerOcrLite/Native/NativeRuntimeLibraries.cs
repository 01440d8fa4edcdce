using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;

namespace QuickerOcrLite.Native;

/// <summary>Loads ONNX Runtime's native library from a chosen folder (<c>--native</c>).</summary>
internal static class NativeRuntimeLibraries
{
    /// <summary>Null for none; the full path of an existing folder; throws for a missing one.</summary>
    public static string? ResolveDirectory(string? dir)
    {
        if (string.IsNullOrWhiteSpace(dir))
        {
            return null;
        }

        if (!Directory.Exists(dir))
        {
            throw new DirectoryNotFoundException($"Native library directory not found: {dir}");
        }

        return Path.GetFullPath(dir);
    }

    public static void Use(string dir) =>
        NativeLibrary.SetDllImportResolver(typeof(InferenceSession).Assembly, (name, _, _) =>
        {
            foreach (var file in new[] { $"{name}.dll", $"lib{name}.so", $"lib{name}.dylib", name })
            {
                if (NativeLibrary.TryLoad(Path.Combine(dir, file), out var handle))
                {
                    return handle;
                }
            }

            return IntPtr.Zero;
        });
}
