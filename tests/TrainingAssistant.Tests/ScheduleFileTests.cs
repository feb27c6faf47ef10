/*
 * Checks the byte layout that ScheduleFile.Build produces: a header, member bodies laid end to end
 * from byte 26, then a marker and a frame holding an index that names three members with their
 * offsets and sizes. RawFrame and Reader take that index apart by hand. A second test checks that
 * Tsc rejects any schedule that is not seven days of three sessions.
 */
using TrainingAssistant;

public class ScheduleFileTests
{
    /// <summary>
    /// Index offsets count from here, where the first body begins.
    /// </summary>
    const int BodiesStart = 26;
    static readonly byte[] IndexMarker = [2, 1, 102, 109, 102, 46, 8, 0, 0];

    [Fact]
    public void The_index_at_the_end_gives_each_members_offset_and_size_within_the_file()
    {
        // Seven days, day d being [d, 300, 301].
        int[][] days = Enumerable.Range(0, 7).Select(d => new[] { d, 300, 301 }).ToArray();
        var file = ScheduleFile.Build("Week 41", "Tactical week", "Assistant", days);

        int marker = file.AsSpan().IndexOf(IndexMarker);
        Assert.True(marker > BodiesStart);
        // The 64-bit value at byte 9 spans from byte 9 to the marker, and the one at byte 17
        // equals 17.
        Assert.Equal((ulong)(marker - 9), BitConverter.ToUInt64(file, 9));
        Assert.Equal(17UL, BitConverter.ToUInt64(file, 17));

        var index = new Reader(RawFrame(file, marker + IndexMarker.Length));
        Assert.Equal("Week 41", index.Text());
        Assert.Equal(2u, index.U32());
        // Two entries follow a count of 2; then come a count of 1, the text _data, a count of 1
        // and one more entry, and a zero count closes the index.
        var members = new List<(string Name, ulong Offset, ulong Size, ulong Plain)> { index.Entry(), index.Entry() };
        Assert.Equal(1u, index.U32());
        Assert.Equal("_data", index.Text());
        Assert.Equal(1u, index.U32());
        members.Add(index.Entry());
        Assert.Equal(0u, index.U32());
        Assert.True(index.AtEnd);

        Assert.Equal(["image.img", "Week 41.tsc", "details.aom"], members.Select(m => m.Name));
        // Plain equals the length that Tsc and Aom return for the same inputs, while Size is what
        // the body takes up in the file.
        Assert.Equal((ulong)ScheduleFile.Tsc(days, "Tactical week").Length, members[1].Plain);
        Assert.Equal((ulong)ScheduleFile.Aom("Week 41", "Assistant").Length, members[2].Plain);
        // The bodies lie end to end in the order written: details, image, sessions, then the marker.
        var written = members.OrderBy(m => m.Offset).ToList();
        Assert.Equal("details.aom", written[0].Name);
        Assert.Equal(0UL, written[0].Offset);
        // There are no gaps: each body starts where the one before it ends.
        for (var i = 1; i < 3; i++) Assert.Equal(written[i - 1].Offset + written[i - 1].Size, written[i].Offset);
        Assert.Equal((ulong)(marker - BodiesStart), written[2].Offset + written[2].Size);
        // Each body opens with the lengths of its key and counter.
        Assert.All(members, m => Assert.Equal(16u, BitConverter.ToUInt32(file, BodiesStart + (int)m.Offset)));
    }

    [Fact]
    public void A_schedule_needs_seven_days_of_three_sessions()
    {
        Assert.Throws<ArgumentException>(() => ScheduleFile.Tsc(new int[6][], ""));
        Assert.Throws<ArgumentException>(() => ScheduleFile.Tsc(Enumerable.Repeat(new[] { 300, 300 }, 7).ToArray(), ""));
    }

    // A raw frame: magic, a one-byte or two-byte content size, a three-byte block header, the content.
    static byte[] RawFrame(byte[] file, int at)
    {
        var small = file[at + 4] == 32;
        // Example: size bytes 16 and 1 give 16 + 256 + 256 = 528.
        var size = small ? file[at + 5] : file[at + 5] + (file[at + 6] << 8) + 256;
        var start = at + (small ? 6 : 7) + 3;
        // The frame's content must run exactly to the file's end.
        Assert.Equal(file.Length, start + size);
        return file[start..];
    }

    sealed class Reader(byte[] bytes)
    {
        int at;
        public bool AtEnd => at == bytes.Length;
        public uint U32() { at += 4; return BitConverter.ToUInt32(bytes, at - 4); }
        ulong U64() { at += 8; return BitConverter.ToUInt64(bytes, at - 8); }
        public string Text() { var n = (int)U32(); at += n; return System.Text.Encoding.UTF8.GetString(bytes, at - n, n); }
        public (string, ulong, ulong, ulong) Entry()
        {
            var name = Text() + Text();
            var entry = (name, U64(), U64(), U64());
            // After the offset, size and plain length, 16 more bytes of each entry are skipped
            // unread.
            at += 16;
            return entry;
        }
    }
}
