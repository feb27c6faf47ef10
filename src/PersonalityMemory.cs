/*
 * Works out which game build is running from the byte size of game_plugin.dll, then follows a
 * pointer table at a fixed offset inside that module to read ability, hidden personality and
 * determination for the people asked for. Read and its helpers take a read delegate (address and
 * length in, bytes or null out), so the same walk runs against the live process through
 * ReadProcessMemory. A failed read gives null and cuts that branch short instead of throwing.
 * Table must resolve the vector bounds before any person is read, and an unknown build or a
 * non-Windows system returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TrainingAssistant;

internal static class PersonalityMemory
{
    private const int UidOffset = 12;                      // uint32, the member's own number
    /// <summary>
    /// Offset from the inner object to a begin/end pointer pair, with begin at +0 and end at +8.
    /// </summary>
    private const int VectorOffset = 128;
    private const int PersonalityOffset = 760;             // 8 bytes
    private const int DeterminationOffset = 402;           // one byte
    private const int PersonalityCount = 8;
    /// <summary>
    /// Upper bound on table entries; a larger length is treated as a bad read and gives no table.
    /// </summary>
    private const long MostPeople = 5_000_000;
    /// <summary>
    /// 65,536 eight-byte pointers, so each block read is 512 KiB.
    /// </summary>
    private const int PointersPerBlock = 65_536;
    /// <summary>
    /// All eight personality bytes must be at most 20 or the personality is dropped; determination
    /// is held to the same ceiling.
    /// </summary>
    private const int MostPersonalityValue = 20;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint GetModuleHandleW(string module);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern uint GetModuleFileNameW(nint module, StringBuilder path, uint size);

    [DllImport("kernel32.dll")]
    static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool ReadProcessMemory(nint process, nint address, byte[] into, int size, out nint read);

    /// <summary>
    /// Needs an exact byte-size match, and an unknown size gives null, which stops all reading;
    /// different sizes can share one table offset, as 403_096_064 and 404_308_480 both use
    /// 91_248_440.
    /// </summary>
    public static PersonBuild BuildBySize(long gamePluginBytes) => gamePluginBytes switch
    {
        391_445_504 => Build("store 27b", 90_717_480),
        391_758_808 => Build("store 27e", 88_051_216),
        395_177_472 => Build("store 27c", 87_784_776),
        395_449_344 => Build("store 27d", 88_059_376),
        398_661_632 => Build("steam 27c", 92_407_672),
        403_096_064 => Build("epic 27b", 91_248_440),
        404_308_480 => Build("steam 27b", 91_248_440),
        406_938_072 => Build("steam 27e", 92_780_576),
        408_383_448 => Build("steam 27c", 92_407_672),
        410_993_112 => Build("steam 27d", 92_780_576),
        423_281_152 => Build("store 27", 90_709_288),
        433_986_560 => Build("steam 27", 91_240_248),
        436_976_640 => Build("epic 27", 91_240_248),
        _ => null,
    };

    /// <summary>
    /// Only the name and the table offset vary per build; the other offsets are the same for every
    /// entry.
    /// </summary>
    static PersonBuild Build(string name, long rva) => new(name, rva, 648, 614, PersonalityOffset, DeterminationOffset);

    public static Dictionary<long, PersonValues> Read(
        long rootAddress, PersonBuild build, IReadOnlyCollection<long> uids, Func<long, int, byte[]> read)
    {
        var result = new Dictionary<long, PersonValues>();
        var wanted = new HashSet<long>(uids);
        var table = Table(rootAddress, read);
        // The result stays empty when the table cannot be resolved or no numbers are wanted.
        if (table is not { } bounds || wanted.Count == 0)
            return result;
        var (start, length) = bounds;
        // The table is read in big blocks, and reading stops once every wanted number has been matched.
        for (long block = 0; block < length && result.Count < wanted.Count; block += PointersPerBlock)
        {
            // The last block can be shorter: 100,000 entries are read as 65,536 and then 34,464.
            int count = (int)Math.Min(PointersPerBlock, length - block);
            var buffer = read(start + block * 8, count * 8);
            // A failed block read ends the scan and returns whatever has been matched so far.
            if (buffer is null) return result;
            for (int i = 0; i < count; i++)
            {
                long pointer = BitConverter.ToInt64(buffer, i * 8);
                if (pointer == 0) continue;
                var id = read(pointer + UidOffset, 4);
                if (id is null) continue;
                // The four bytes are read as unsigned and then widened, so they never come out
                // negative.
                long number = BitConverter.ToUInt32(id, 0);
                if (wanted.Contains(number))
                    result[number] = ValuesOf(pointer - build.PersonBase, build, read);
            }
        }
        return result;
    }

    static PersonValues ValuesOf(long player, PersonBuild build, Func<long, int, byte[]> read)
    {
        var cp = read(player + build.CpOffset, 2);
        int ca = cp is not null ? BitConverter.ToUInt16(cp, 0) : 0;
        var determination = read(player + build.DeterminationOffset, 1);
        // Match determination is 0-100 -- /5 onto 0-20.
        int md = determination is null ? 0 : (int)Math.Round(determination[0] / 5.0);
        var bytes = read(player + build.PersonalityOffset, 8);
        HiddenPersonality hidden = null;
        if (bytes is not null && Array.TrueForAll(bytes, static b => b <= MostPersonalityValue))
            hidden = new HiddenPersonality(bytes[0], bytes[1], bytes[2], bytes[3], bytes[4], bytes[5], bytes[6], bytes[7]);
        // Zero marks a value that is unknown or out of range; a determination byte of 0-2 rounds
        // to 0 and therefore also reads as unknown.
        return new PersonValues(ca is >= 1 and <= 200 ? ca : 0, hidden, md is >= 1 and <= MostPersonalityValue ? md : 0);
    }

    /// <summary>
    /// Follows root to inner, then reads begin at inner+128 and end at inner+136. Example:
    /// begin 0x1000 and end 0x1800 give 256 entries.
    /// </summary>
    static (long Start, long Length)? Table(long rootAddress, Func<long, int, byte[]> read)
    {
        long? inner = Long(rootAddress, read);
        if (inner is not > 0) return null;
        long? begin = Long((long)inner + VectorOffset, read);
        long? end = Long((long)inner + VectorOffset + 8, read);
        // A zero or unreadable begin, an unreadable end, or an end not past begin all mean there
        // is no usable table.
        if (begin is not > 0 || end is null || end <= begin) return null;
        long length = ((long)end - (long)begin) / 8;
        return length <= MostPeople ? ((long)begin, length) : null;
    }

    static long? Long(long at, Func<long, int, byte[]> read)
    {
        var bytes = read(at, 8);
        return bytes is null ? null : BitConverter.ToInt64(bytes, 0);
    }

    /// <summary>The running game's answer, or nothing when the memory cannot be read.</summary>
    public static Dictionary<long, PersonValues> ReadFromGame(IReadOnlyCollection<long> uids)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            // A handle of 0 means the module is not loaded; BuildOfModule turns that into null.
            var module = GetModuleHandleW("game_plugin.dll");
            var build = BuildOfModule(module);
            // The table's address is the module base plus the build's offset.
            return build is null ? null : Read((long)module + build.PersonsRva, build, uids, ReadBytes);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The name of the build in memory, or nothing when it is not known.</summary>
    public static string VersionName()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try { return BuildOfModule(GetModuleHandleW("game_plugin.dll"))?.Name; }
        catch (Exception) { return null; }
    }

    static PersonBuild BuildOfModule(nint module)
    {
        if (module == 0) return null;
        var path = new StringBuilder(520);
        // A return of 0 means the path could not be fetched.
        if (GetModuleFileNameW(module, path, (uint)path.Capacity) == 0) return null;
        return BuildBySize(new FileInfo(path.ToString()).Length);
    }

    static byte[] ReadBytes(long at, int length)
    {
        var buffer = new byte[length];
        // A short read counts as a failure, so callers never get a partly filled buffer.
        return ReadProcessMemory(GetCurrentProcess(), (nint)at, buffer, length, out var read) && (long)read == length ? buffer : null;
    }
}
