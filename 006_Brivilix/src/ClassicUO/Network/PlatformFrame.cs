/*
 * Builds and opens encrypted transport frames. A frame is a 32-bit little-endian kind, two zero
 * bytes and then the payload. Encode writes that layout and encrypts the whole buffer in place;
 * Decode decrypts a copy and checks the header before it returns the payload. Both go through
 * Crypt with the same 16-byte key.
 */
using System.Buffers.Binary;

// XXTEA, little-endian validation, and a 6-byte transport header.
namespace ClassicUO.Network;

internal static class PlatformFrame
{
    internal static byte[] Encode(uint kind, ReadOnlySpan<byte> payload, byte[] key)
    {
        // For example, a 10-byte payload gives a 16-byte frame, which Crypt treats as four words.
        byte[] frame = new byte[6 + payload.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame, kind);
        payload.CopyTo(frame.AsSpan(6));
        Crypt(frame, key, true);
        return frame;
    }

    internal static byte[] Decode(byte[] bytes, byte[] key, out uint kind)
    {
        if (bytes.Length < 6)
        {
            throw new InvalidDataException("Truncated platform frame.");
        }

        // Decrypting a copy leaves the caller's received bytes unchanged.
        bytes = (byte[])bytes.Clone();
        Crypt(bytes, key, false);
        kind = BinaryPrimitives.ReadUInt32LittleEndian(bytes);

        if (kind > 16 || BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(4)) != 0)
        {
            throw new InvalidDataException("Invalid platform frame.");
        }

        // Returns a new array that holds only the bytes after the six-byte header.
        return bytes.AsSpan(6).ToArray();
    }

    private static void Crypt(byte[] bytes, byte[] key, bool encrypt)
    {
        const uint delta = 0x9E3779B9;
        if (key.Length != 16)
        {
            throw new ArgumentException("A 16-byte key is required.", nameof(key));
        }

        int count = bytes.Length / 4;

        // With fewer than two words the buffer comes back unchanged, because each step mixes a
        // word with the words on both sides of it.
        if (count < 2)
        {
            return;
        }

        uint[] values = new uint[count];
        uint[] keyWords = new uint[4];

        for (int i = 0; i < count; i++)
        {
            values[i] = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(i * 4));
        }

        for (int i = 0; i < 4; i++)
        {
            keyWords[i] = BinaryPrimitives.ReadUInt32LittleEndian(key.AsSpan(i * 4));
        }

        // Encryption needs previous to start as the final word. Decryption needs next to start
        // as word 0.
        uint sum = 0, next = values[0], previous = values[count - 1];
        // Larger frames get fewer rounds: 4 words give 6 + 13 = 19 rounds, and 2 words give 32.
        int rounds = 6 + 52 / count;

        if (encrypt)
        {
            for (int round = 0; round < rounds; round++)
            {
                sum += delta;
                // Together with i & 3, this picks which key word is mixed into each position in
                // the current round.
                uint index = (sum >> 2) & 3;

                for (int i = 0; i < count; i++)
                {
                    next = values[i == count - 1 ? 0 : i + 1];

                    uint mix = ((previous >> 5) ^ (next << 2)) + ((next >> 3) ^ (previous << 4)) ^ ((sum ^ next) + (keyWords[(i & 3) ^ (int)index] ^ previous));
                    previous = values[i] += mix;
                }
            }
        }
        else
        {
            // Decryption starts from the final sum and steps it back down by delta, so the loop
            // runs exactly rounds times and stops when the wrapping uint reaches zero again.
            sum = (uint)rounds * delta;

            while (sum != 0)
            {
                uint index = (sum >> 2) & 3;

                for (int i = count - 1; i >= 0; i--)
                {
                    previous = values[i == 0 ? count - 1 : i - 1];
                    uint mix = ((previous >> 5) ^ (next << 2)) + ((next >> 3) ^ (previous << 4)) ^ ((sum ^ next) + (keyWords[(i & 3) ^ (int)index] ^ previous));
                    // Words are restored from last to first, and each restored value becomes next
                    // for the word before it.
                    next = values[i] -= mix;
                }

                sum -= delta;
            }
        }

        for (int i = 0; i < count; i++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(i * 4), values[i]);
        }
    }
}
