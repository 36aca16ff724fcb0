/*
 * An IOException that carries a short code, such as storage_full, beside its user-facing message.
 */
using System.IO;

namespace TorriVel.Imager.Core;

public sealed class ImageOperationException : IOException {
    public string Code { get; }
    public ImageOperationException(string code, string message) : base(message) => Code=code;
}
