/*
 * Writes a weekly training schedule as a binary file. It has three members: details, a fixed image
 * and the sessions. Each member is compressed into a raw frame and encrypted with a fresh random
 * key, and the member bodies are laid end to end. An index of their offsets and sizes is
 * compressed and appended after a second marker. Strings are length-prefixed UTF-8, and numbers
 * use BitConverter's host byte order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace TrainingAssistant;

static class ScheduleFile
{
    private const int DaysInWeek = 7;

    private const int SessionsInDay = 3;

    private const int MembersStart = 26;

    private static readonly byte[] IndexDates = Convert.FromHexString("00096E88F1FFFFFF00096E88F1FFFFFF");

    private static readonly byte[] AuthorTail = Convert.FromHexString("020001000200000000010010010B0000000000000000");

    private static readonly byte[] Image = [1, 0, 0, 0, 0, 0, 0, 0, 0, 0];

    public static byte[] Build(string name, string description, string author, int[][] days)
    {
        MemoryStream bodies = new();
        Dictionary<string, byte[]> entries = [];
        // Each member's index entry records where its body starts, counted from the first body,
        // plus the stored size and the uncompressed size. For example, a second member after a
        // 60-byte first body gets offset 60.
        void Add(string member, string extension, byte[] content)
        {
            byte[] stored = Member(content);
            MemoryStream entry = new();
            WriteText(entry, member);
            WriteText(entry, extension);
            WriteU64(entry, (ulong)bodies.Length);
            WriteU64(entry, (ulong)stored.Length);
            WriteU64(entry, (ulong)content.Length);
            entry.Write(IndexDates);
            entries[member] = entry.ToArray();
            bodies.Write(stored);
        }
        Add("details", ".aom", Aom(name, author));
        Add("image", ".img", Image);
        Add(name, ".tsc", Tsc(days, description));
        MemoryStream index = new();
        // The index holds the schedule's name, a count of two and those two entries, then a count
        // of one, the _data label, a count of one and the details entry, and finally a closing
        // zero.
        WriteText(index, name);
        WriteU32(index, 2u);
        index.Write(entries["image"]);
        index.Write(entries[name]);
        WriteU32(index, 1u);
        WriteText(index, "_data");
        WriteU32(index, 1u);
        index.Write(entries["details"]);
        WriteU32(index, 0u);
        MemoryStream file = new();
        file.Write(new byte[9] { 2, 1, 97, 102, 101, 46, 8, 0, 0 });
        // Both numbers count from the end of the first nine bytes. 17 is where the bodies start (8
        // + 8 + 1 header bytes), and 26 + length − 9 is where they end and the second marker
        // begins. For example, 300 bytes of bodies give 317.
        WriteU64(file, (ulong)(MembersStart + bodies.Length - 9));
        WriteU64(file, 17uL);
        file.WriteByte(3);
        file.Write(bodies.ToArray());
        file.Write(new byte[9] { 2, 1, 102, 109, 102, 46, 8, 0, 0 });
        file.Write(ZstdRawFrame(index.ToArray()));
        return file.ToArray();
    }

    public static byte[] Tsc(int[][] days, string description)
    {
        // There must be exactly seven days, each with exactly three sessions; otherwise
        // ArgumentException is thrown and nothing is returned.
        if (days.Length != DaysInWeek)
        {
            throw new ArgumentException($"a schedule has {DaysInWeek} days", "days");
        }
        MemoryStream memoryStream = new();
        memoryStream.Write(new byte[14]
        {
            3, 1, 99, 115, 116, 46, 3, 0, 5, 1,
            0, 0, 0, 1
        });
        foreach (int[] day in days)
        {
            if (day.Length != SessionsInDay)
            {
                throw new ArgumentException($"a day has {SessionsInDay} sessions", "days");
            }
            memoryStream.WriteByte(4);
            foreach (int session in day)
            {
                // Each session id is kept to 16 bits, low byte first. For example, 300 is written
                // as 44 then 1, and 70000 loses its upper bits.
                memoryStream.WriteByte((byte)session);
                memoryStream.WriteByte((byte)(session >> 8));
            }
            memoryStream.WriteByte(0);
        }
        WriteText(memoryStream, description);
        memoryStream.Write(new byte[8]);
        return memoryStream.ToArray();
    }

    public static byte[] Aom(string name, string author)
    {
        MemoryStream memoryStream = new();
        memoryStream.Write(new byte[8] { 3, 1, 109, 111, 97, 46, 4, 0 });
        WriteText(memoryStream, "SCHEDULE_TYPE_HANDLER");
        WriteText(memoryStream, name);
        memoryStream.Write(new byte[10]);
        memoryStream.Write(new byte[16]
        {
            255, 255, 255, 255, 255, 255, 255, 255, 255, 255,
            255, 255, 255, 255, 255, 255
        });
        WriteText(memoryStream, author);
        memoryStream.Write(AuthorTail);
        return memoryStream.ToArray();
    }

    private static byte[] Member(byte[] content)
    {
        // Each member gets its own random 16-byte key and counter start, both written ahead of the
        // encrypted data.
        byte[] key = RandomNumberGenerator.GetBytes(16);
        byte[] counterStart = RandomNumberGenerator.GetBytes(16);
        MemoryStream memoryStream = new();
        WriteU32(memoryStream, 16u);
        WriteU32(memoryStream, 16u);
        memoryStream.Write(key);
        memoryStream.Write(counterStart);
        memoryStream.Write(AesCounter(key, counterStart, ZstdRawFrame(content)));
        return memoryStream.ToArray();
    }

    /// <summary>
    /// Counter mode built from ECB. Each 16-byte counter block is encrypted and XORed into the
    /// data, so the output is as long as the input and a short last block uses only part of the
    /// keystream.
    /// </summary>
    private static byte[] AesCounter(byte[] key, byte[] iv, byte[] data)
    {
        using Aes aes = Aes.Create();
        aes.Key = key;
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.None;
        using ICryptoTransform cryptoTransform = aes.CreateEncryptor();
        byte[] counter = (byte[])iv.Clone();
        byte[] keystream = new byte[16];
        byte[] output = new byte[data.Length];
        for (int i = 0; i < data.Length; i += 16)
        {
            cryptoTransform.TransformBlock(counter, 0, 16, keystream, 0);
            for (int j = 0; j < 16 && i + j < data.Length; j++)
            {
                output[i + j] = (byte)(data[i + j] ^ keystream[j]);
            }
            // Adds one to the counter as a 128-bit big-endian number, carrying from the last byte
            // toward the first. For example, a block ending 00 FF becomes one ending 01 00.
            for (int position = 15; position >= 0 && ++counter[position] == 0; position--)
            {
            }
        }
        return output;
    }

    private static byte[] ZstdRawFrame(byte[] content)
    {
        MemoryStream memoryStream = new();
        memoryStream.Write(new byte[4] { 40, 181, 47, 253 });
        int length = content.Length;
        // Lengths under 256 take one byte. Longer lengths are stored minus 256 in two bytes, which
        // covers lengths up to 65791.
        if (length < 256)
        {
            memoryStream.WriteByte(32);
            memoryStream.WriteByte((byte)length);
        }
        else
        {
            memoryStream.WriteByte(96);
            memoryStream.WriteByte((byte)(length - 256));
            memoryStream.WriteByte((byte)(length - 256 >> 8));
        }
        // The block header is the length times eight plus one, written as three bytes, low byte
        // first. For example, 100 bytes give 801.
        int blockHeader = length * 8 + 1;
        memoryStream.WriteByte((byte)blockHeader);
        memoryStream.WriteByte((byte)(blockHeader >> 8));
        memoryStream.WriteByte((byte)(blockHeader >> 16));
        memoryStream.Write(content);
        return memoryStream.ToArray();
    }

    private static void WriteText(Stream stream, string text)
    {
        // The prefix counts UTF-8 bytes, not characters, so é adds 2.
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        WriteU32(stream, (uint)bytes.Length);
        stream.Write(bytes);
    }

    private static void WriteU32(Stream stream, uint value)
    {
        stream.Write(BitConverter.GetBytes(value));
    }

    private static void WriteU64(Stream stream, ulong value)
    {
        stream.Write(BitConverter.GetBytes(value));
    }
}
