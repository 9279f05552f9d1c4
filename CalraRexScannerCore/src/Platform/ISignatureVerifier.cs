/*
 * An abstraction for checking the signature of the file at a given path.
 */
using CalraRex.Scanner.Core.Model;

namespace CalraRex.Scanner.Core.Platform;

public interface ISignatureVerifier
{
    SignatureInfo Verify(string path);
}
