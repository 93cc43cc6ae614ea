using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace ERechnungsPruefer;

/// <summary>Aus Outlook gezogene Anhänge: Sie kommen nicht als Datei, sondern als
/// "FileGroupDescriptorW" (Namen) und "FileContents" (Inhalt je Index).</summary>
public static class VirtualFileDrop
{
    private const string Descriptor = "FileGroupDescriptorW";
    private const string Contents = "FileContents";
    // Die Ordner, die SaveToTemp angelegt hat; CleanUp löscht sie wieder.
    private static readonly List<string> Ordner = [];

    public static bool IsVirtual(IDataObject data) => data.GetDataPresent(Descriptor);

    /// <summary>Schreibt jeden Anhang in einen Temp-Ordner des Programms und gibt die Pfade zurück.</summary>
    public static List<string> SaveToTemp(IDataObject data)
    {
        var names = Names(((MemoryStream)data.GetData(Descriptor)).ToArray());
        var folder = Path.Combine(Path.GetTempPath(), "ERechnungsPruefer", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Ordner.Add(folder);
        var paths = new List<string>();
        for (int i = 0; i < names.Count; i++)
        {
            var path = Path.Combine(folder, Path.GetFileName(names[i]));
            File.WriteAllBytes(path, Content((ComTypes.IDataObject)data, i));
            paths.Add(path);
        }
        return paths;
    }

    public static void CleanUp()
    {
        foreach (var folder in Ordner)
            try { Directory.Delete(folder, true); } catch { /* noch geöffnet: bleibt im Temp-Ordner */ }
        Ordner.Clear();
    }

    /// <summary>FILEGROUPDESCRIPTORW: die Anzahl (4 Bytes), dann je Datei ein FILEDESCRIPTORW von 592 Bytes
    /// mit dem Namen (260 UTF-16-Zeichen) ab Byte 72.</summary>
    private static List<string> Names(byte[] b)
    {
        var names = new List<string>();
        for (int i = 0; i < BitConverter.ToInt32(b, 0); i++)
        {
            var name = Encoding.Unicode.GetString(b, 4 + i * 592 + 72, 520);
            names.Add(name.Split('\0')[0]);
        }
        return names;
    }

    /// <summary>Der Inhalt eines Anhangs über das COM-IDataObject, als IStream oder HGLOBAL.</summary>
    private static byte[] Content(ComTypes.IDataObject com, int index)
    {
        var format = new ComTypes.FORMATETC
        {
            cfFormat = (short)DataFormats.GetDataFormat(Contents).Id,
            dwAspect = ComTypes.DVASPECT.DVASPECT_CONTENT,
            lindex = index,
            tymed = ComTypes.TYMED.TYMED_ISTREAM | ComTypes.TYMED.TYMED_HGLOBAL
        };
        com.GetData(ref format, out var medium);
        try
        {
            if (medium.tymed == ComTypes.TYMED.TYMED_ISTREAM)
            {
                var stream = (ComTypes.IStream)Marshal.GetObjectForIUnknown(medium.unionmember);
                stream.Stat(out var stat, 1); // STATFLAG_NONAME
                var buffer = new byte[stat.cbSize];
                stream.Read(buffer, buffer.Length, IntPtr.Zero);
                return buffer;
            }
            var size = (int)GlobalSize(medium.unionmember);
            var ptr = GlobalLock(medium.unionmember);
            try
            {
                var buffer = new byte[size];
                Marshal.Copy(ptr, buffer, 0, size);
                return buffer;
            }
            finally { GlobalUnlock(medium.unionmember); }
        }
        finally { ReleaseStgMedium(ref medium); }
    }

    [DllImport("ole32.dll")] private static extern void ReleaseStgMedium(ref ComTypes.STGMEDIUM medium);
    [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr handle);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr handle);
    [DllImport("kernel32.dll")] private static extern UIntPtr GlobalSize(IntPtr handle);
}
