using TrainingAssistant;

public class PersonalityMemoryTests
{
    /// <summary>
    /// Memory laid out as a build keeps it: the root points at an inner object, which holds the table's
    /// begin at +128 and its end at +136; each table entry points 648 bytes into a person, whose number
    /// is at +12, ability at 614, determination at 402 and personality at 760 from the person.
    /// </summary>
    sealed class Memory
    {
        readonly Dictionary<long, byte> bytes = new();

        public void Put(long at, params byte[] values)
        {
            for (int i = 0; i < values.Length; i++) bytes[at + i] = values[i];
        }

        public void Long(long at, long value) => Put(at, BitConverter.GetBytes(value));

        // A read fails when any byte of it was never laid out.
        public byte[]? Read(long at, int length)
        {
            var read = new byte[length];
            for (int i = 0; i < length; i++)
                if (!bytes.TryGetValue(at + i, out read[i])) return null;
            return read;
        }

        public void Person(long entry, long person, uint number, ushort ability, byte determination, byte[]? personality)
        {
            Long(entry, person + 648);
            Put(person + 648 + 12, BitConverter.GetBytes(number));
            Put(person + 614, BitConverter.GetBytes(ability));
            Put(person + 402, determination);
            if (personality != null) Put(person + 760, personality);
        }
    }

    [Fact]
    public void ReadFindsTheWantedPeopleAndCutsTheBranchesItCannotRead()
    {
        var build = PersonalityMemory.BuildBySize(404_308_480)!;
        var memory = new Memory();
        memory.Long(0x100, 0x200);
        memory.Long(0x200 + 128, 0x1000);
        memory.Long(0x200 + 136, 0x1000 + 4 * 8);
        memory.Person(0x1000, 0x10000, 501, 150, 75, new byte[] { 10, 15, 5, 12, 18, 9, 7, 3 });
        // Personality bytes over 20 are no personality; an unreadable personality is none either.
        memory.Person(0x1008, 0x20000, 502, 120, 50, new byte[] { 10, 15, 5, 12, 18, 9, 7, 30 });
        memory.Person(0x1010, 0x30000, 503, 90, 100, null);
        // The last entry points at a person whose number cannot be read.
        memory.Long(0x1018, 0x40000);

        var found = PersonalityMemory.Read(0x100, build, new long[] { 501, 502, 503, 504 }, memory.Read);

        Assert.Equal(new long[] { 501, 502, 503 }, found.Keys.Order());
        Assert.Equal(new PersonValues(150, new HiddenPersonality(10, 15, 5, 12, 18, 9, 7, 3), 15), found[501]);
        Assert.Equal(new PersonValues(120, null!, 10), found[502]);
        Assert.Equal(new PersonValues(90, null!, 20), found[503]);
        Assert.Empty(PersonalityMemory.Read(0x999, build, new long[] { 501 }, memory.Read));
        Assert.Null(PersonalityMemory.BuildBySize(404_308_481));
    }
}
