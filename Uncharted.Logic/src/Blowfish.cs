using System.Buffers.Binary;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
namespace Uncharted.Logic;

/// The standard cipher (BouncyCastle's), on one block held as its two 32-bit halves.
public static class Blowfish
{
    /// A key's schedule, built once: a BouncyCastle engine set to decrypt.
    public sealed class Key(BlowfishEngine engine) { internal readonly BlowfishEngine Engine = engine; }

    public static Key Schedule(byte[] key)
    {
        var engine = new BlowfishEngine();
        engine.Init(false, new KeyParameter(key));
        return new(engine);
    }

    /// The engine reads a block as the big-endian bytes of the left half, then the right.
    public static void Decrypt(Key key, ref uint left, ref uint right)
    {
        Span<byte> block = stackalloc byte[8];
        BinaryPrimitives.WriteUInt32BigEndian(block, left);
        BinaryPrimitives.WriteUInt32BigEndian(block[4..], right);
        key.Engine.ProcessBlock(block, block);
        left = BinaryPrimitives.ReadUInt32BigEndian(block);
        right = BinaryPrimitives.ReadUInt32BigEndian(block[4..]);
    }
}
