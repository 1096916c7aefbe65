namespace TalveLia.Core.OwnServer;

/// Доказательство личности для SSH-соединения: пароль или закрытый ключ.
/// Свойства владеют массивами и обнуляют их при Dispose, чтобы пароль и ключ
/// не лежали в памяти дольше нужного.
public abstract class SshAuth : IDisposable
{
    public abstract void Dispose();
    /// <summary>
    /// A private constructor means only the nested Password and Key types can derive.
    /// </summary>
    private SshAuth() { }

    // секрет в текстовое представление не попадает
    public override sealed string ToString() => GetType().Name + "(<hidden>)";

    public sealed class Password : SshAuth
    {
        /// <summary>
        /// Keeps the caller's array rather than a copy, so Dispose zeroes the caller's array too.
        /// </summary>
        public Password(char[] value) => Value = value;

        public char[] Value { get; }

        public override void Dispose() => Array.Clear(Value);
    }

    public sealed class Key : SshAuth
    {
        /// <summary>
        /// Takes both arrays as they are; Dispose zeroes them in place.
        /// </summary>
        public Key(byte[] privateKey, char[] passphrase)
        {
            PrivateKey = privateKey;
            Passphrase = passphrase;
        }

        public byte[] PrivateKey { get; }
        public char[]? Passphrase { get; }

        public override void Dispose()
        {
            Array.Clear(PrivateKey);
            if (Passphrase is not null) Array.Clear(Passphrase);
        }
    }
}
