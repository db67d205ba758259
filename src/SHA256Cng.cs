/*
 * Adapts IncrementalHash to the HashAlgorithm API for streaming SHA-256; Initialize does nothing
 * because HashFinal's GetHashAndReset already leaves the accumulator empty for the next message.
 */
using System.Security.Cryptography;

namespace Keyport;

/// <summary>Incremental streaming SHA-256.</summary>
internal sealed class SHA256Cng : HashAlgorithm
{
    private readonly IncrementalHash h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    public SHA256Cng() => HashSizeValue = 256;
    public override void Initialize() { }
    protected override void HashCore(byte[] array, int ibStart, int cbSize) => h.AppendData(array, ibStart, cbSize);
    protected override byte[] HashFinal() => h.GetHashAndReset();
    protected override void Dispose(bool disposing) { if (disposing) h.Dispose(); base.Dispose(disposing); }
}
