// Stand-in for vbAccelerator's ShellLink, which no registry serves. Save() writes a shell link
// file (.lnk, the binary format of the Windows shell) with target, arguments, description and icon.
using System;
using System.IO;
using System.Text;

namespace vbAccelerator.Components.Shell
{
    public class ShellLink
    {
        public enum LinkDisplayMode
        {
            edmNormal = 1
        }

        public string ShortCutFile { get; set; }
        public string Target { get; set; }
        public string Arguments { get; set; }
        public string Description { get; set; }
        public string IconPath { get; set; }
        public LinkDisplayMode DisplayMode { get; set; }

        public void Save()
        {
            const int HasName = 0x4, HasRelativePath = 0x8, HasArguments = 0x20, HasIconLocation = 0x40, IsUnicode = 0x80;
            int flags = IsUnicode;
            if (Description != null) flags |= HasName;
            if (Target != null) flags |= HasRelativePath;
            if (Arguments != null) flags |= HasArguments;
            if (IconPath != null) flags |= HasIconLocation;

            using (var writer = new BinaryWriter(File.Create(ShortCutFile)))
            {
                writer.Write(0x4C);
                writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                writer.Write(flags);
                writer.Write(0);            // file attributes
                writer.Write(new byte[24]); // creation, access and write time
                writer.Write(0);            // file size
                writer.Write(0);            // icon index
                writer.Write((int)DisplayMode);
                writer.Write((short)0);     // hot key
                writer.Write(new byte[10]); // reserved
                foreach (var text in new[] { Description, Target, Arguments, IconPath })
                {
                    if (text == null) continue;
                    writer.Write((ushort)text.Length);
                    writer.Write(Encoding.Unicode.GetBytes(text));
                }
            }
        }
    }
}
