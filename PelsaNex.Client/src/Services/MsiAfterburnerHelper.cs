/*
 * Reads the first GPU's temperature, usage and driver from MSI Afterburner's monitoring shared
 * memory ("MAHMSharedMemory"), which Afterburner publishes while it runs. The header gives the
 * sizes of its entries, so the layout is read from those sizes: each monitoring entry starts with
 * five 260-byte ANSI strings (source name first) followed by the float value, and from version 2
 * on carries the GPU index after its limits and flags; the GPU entries that follow carry the
 * driver string as their fourth 260-byte field. Without Afterburner the result is null.
 */
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;

namespace PelsaNex.Client.Services;

public static class MsiAfterburnerHelper
{
    private const uint Signature = 0x4D41484D; // 'MAHM'
    private const int NameLength = 260;

    public static (float? Temp, float? Usage, string? Driver)? GetGpuInfo()
    {
        try
        {
            using var mmf = MemoryMappedFile.OpenExisting("MAHMSharedMemory", MemoryMappedFileRights.Read);
            using var view = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            return Parse(view);
        }
        catch
        {
            return null;
        }
    }

    internal static (float? Temp, float? Usage, string? Driver)? Parse(UnmanagedMemoryAccessor view)
    {
        if (view.ReadUInt32(0) != Signature) return null;
        uint version = view.ReadUInt32(4);
        int headerSize = view.ReadInt32(8);
        int numEntries = view.ReadInt32(12);
        int entrySize = view.ReadInt32(16);
        bool v2 = version >= 0x00020000;

        float? temp = null, usage = null;
        for (int i = 0; i < numEntries; i++)
        {
            long entry = headerSize + (long)i * entrySize;
            // v2 条目：5 个名称字段，data、minLimit、maxLimit、dwFlags，然后 dwGpu
            if (v2 && view.ReadUInt32(entry + 5 * NameLength + 16) != 0) continue;
            string name = ReadString(view, entry, NameLength);
            float value = view.ReadSingle(entry + 5 * NameLength);
            if (temp == null && name.Equals("GPU temperature", StringComparison.OrdinalIgnoreCase)) temp = value;
            else if (usage == null && name.Equals("GPU usage", StringComparison.OrdinalIgnoreCase)) usage = value;
        }

        string? driver = null;
        if (v2)
        {
            // v2 头部：time 之后是 dwNumGpuEntries 与 dwGpuEntrySize
            int numGpus = view.ReadInt32(24);
            if (numGpus > 0)
            {
                long gpuEntry = headerSize + (long)numEntries * entrySize;
                driver = ReadString(view, gpuEntry + 3 * NameLength, NameLength);
            }
        }
        return (temp, usage, string.IsNullOrEmpty(driver) ? null : driver);
    }

    private static string ReadString(UnmanagedMemoryAccessor view, long offset, int length)
    {
        var bytes = new byte[length];
        view.ReadArray(offset, bytes, 0, length);
        int end = Array.IndexOf(bytes, (byte)0);
        return Encoding.ASCII.GetString(bytes, 0, end < 0 ? length : end).Trim();
    }
}
