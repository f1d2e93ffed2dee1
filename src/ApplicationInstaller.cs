using System;
using System.IO;
using System.Text;

namespace ConnectOrderPrint
{
    /// <summary>
    /// Installs the program for the current user: a copy in a folder of its own and a shortcut to
    /// that copy. The shortcut is written in the documented shell link format (MS-SHLLINK), so no
    /// COM is needed.
    /// </summary>
    public static class ApplicationInstaller
    {
        /// <summary>
        /// Copies the executable, its .config and the libraries beside it into folder, writes the
        /// shortcut and returns the copied executable's path.
        /// </summary>
        public static string CopyFilesAndShortcut(string executable, string folder, string shortcut)
        {
            executable = Path.GetFullPath(executable);
            Directory.CreateDirectory(folder);
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(executable)))
                if (file == executable || file == executable + ".config" || file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            var copy = Path.Combine(folder, Path.GetFileName(executable));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(shortcut)));
            File.WriteAllBytes(shortcut, ShellLink(copy, folder));
            return copy;
        }

        /// <summary>
        /// A 76-byte header, a LinkInfo with a fixed-drive VolumeID and the local base path, the
        /// working directory as counted UTF-16 text and the terminal block.
        /// </summary>
        static byte[] ShellLink(string target, string workingDirectory)
        {
            using (var stream = new MemoryStream())
            using (var w = new BinaryWriter(stream))
            {
                // HeaderSize, LinkCLSID, LinkFlags (HasLinkInfo, HasWorkingDir, IsUnicode) and
                // FileAttributes (archive), then three empty times, FileSize, IconIndex,
                // ShowCommand (normal window), HotKey and the reserved fields.
                w.Write(0x4C); w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                w.Write(0x02 | 0x10 | 0x80); w.Write(0x20); w.Write(new byte[24]);
                w.Write((int)new FileInfo(target).Length); w.Write(0); w.Write(1); w.Write(new byte[12]);
                var path = Encoding.Default.GetBytes(target + "\0");
                const int header = 0x1C, volume = 0x11;
                // LinkInfo: size, header size, VolumeIDAndLocalBasePath, the VolumeID offset, the
                // LocalBasePath offset, no network link, and the offset of an empty path suffix.
                w.Write(header + volume + path.Length + 1); w.Write(header); w.Write(1); w.Write(header);
                w.Write(header + volume); w.Write(0); w.Write(header + volume + path.Length);
                // VolumeID: size, DRIVE_FIXED, no serial number, and an empty label right after it.
                w.Write(volume); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);
                w.Write(path); w.Write((byte)0);
                w.Write((short)workingDirectory.Length); w.Write(Encoding.Unicode.GetBytes(workingDirectory));
                w.Write(0);
                return stream.ToArray();
            }
        }
    }
}
