namespace Uncharted.Logic;
public static class Blowfish { public sealed class Key {} public static Key Schedule(byte[] k) => new(); public static void Decrypt(Key k, ref uint l, ref uint r) {} }
