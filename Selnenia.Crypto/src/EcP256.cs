/*
 * Exposes a native elliptic-curve library through P/Invoke. The static constructor first calls
 * DllPath.init so the DLL can be found on PATH, then asks the library for its buffer sizes, which
 * the size properties report. generate_key, encrypt and decrypt check that each array is non-null
 * and exactly its native-reported length before passing all of them to the matching native
 * function.
 */
using System;
using System.Runtime.InteropServices;

namespace Selnenia.Crypto {
  public static class EcP256 {
    /// <summary>
    /// Filled through ref by ec_p256_get_params; the five ints must keep the order and layout the
    /// native side writes.
    /// </summary>
    private struct Params {
      public int public_key_size;
      public int private_key_size;
      public int nonce_size;
      public int message_size;
      public int shared_secret_size;
    }
    const string LibName = "Selnenia.Crypto.EC.dll";
    /// <summary>
    /// All imports use Cdecl, and each byte array is marshalled as a pointer to its first element
    /// with no length attached.
    /// </summary>
    [DllImport(LibName, EntryPoint="ec_p256_get_params", CallingConvention=CallingConvention.Cdecl)]
    private static extern void ec_p256_get_params(ref Params result);
    [DllImport(LibName, EntryPoint="ec_p256_generate_key", CallingConvention=CallingConvention.Cdecl)]
    private static extern void ec_p256_generate_key(
        [MarshalAs(UnmanagedType.LPArray)]byte[] private_key,
        [MarshalAs(UnmanagedType.LPArray)]byte[] public_key);
    [DllImport(LibName, EntryPoint="ec_p256_encrypt", CallingConvention=CallingConvention.Cdecl)]
    private static extern void ec_p256_encrypt(
        [MarshalAs(UnmanagedType.LPArray)]byte[] public_key,
        [MarshalAs(UnmanagedType.LPArray)]byte[] nonce,
        [MarshalAs(UnmanagedType.LPArray)]byte[] shared_secret,
        [MarshalAs(UnmanagedType.LPArray)]byte[] message);
    [DllImport(LibName, EntryPoint="ec_p256_decrypt", CallingConvention=CallingConvention.Cdecl)]
    private static extern void ec_p256_decrypt(
        [MarshalAs(UnmanagedType.LPArray)]byte[] private_key,
        [MarshalAs(UnmanagedType.LPArray)]byte[] message,
        [MarshalAs(UnmanagedType.LPArray)]byte[] shared_secret);
    private static Params params_;
    /// <summary>
    /// The PATH change must come before the first native call, because the DLL is located when an
    /// imported function is first invoked.
    /// </summary>
    static EcP256() { DllPath.init(); ec_p256_get_params(ref params_); }
    public static int PublicKeySize { get { return params_.public_key_size; } }
    public static int PrivateKeySize { get { return params_.private_key_size; } }
    public static int NonceSize { get { return params_.nonce_size; } }
    public static int MessageSize { get { return params_.message_size; } }
    public static int SharedSecretSize { get { return params_.shared_secret_size; } }
    /// <summary>
    /// The native side receives no lengths, so these checks are the only size guard in managed
    /// code.
    /// </summary>
    public static void generate_key(byte[] private_key, byte[] public_key) {
      if(private_key == null) throw new ArgumentNullException("private_key");
      if(private_key.Length != PrivateKeySize) throw new ArgumentException("private_key");
      if(public_key == null) throw new ArgumentNullException("public_key");
      if(public_key.Length != PublicKeySize) throw new ArgumentException("public_key");
      ec_p256_generate_key(private_key, public_key);
    }
    /// <summary>
    /// Each array must match its size exactly, e.g. nonce must be NonceSize bytes; a wrong length
    /// throws ArgumentException naming the parameter before any native call.
    /// </summary>
    public static void encrypt(byte[] public_key, byte[] nonce, byte[] shared_secret, byte[] message) {
      if(public_key == null) throw new ArgumentNullException("public_key");
      if(public_key.Length != PublicKeySize) throw new ArgumentException("public_key");
      if(nonce == null) throw new ArgumentNullException("nonce");
      if(nonce.Length != NonceSize) throw new ArgumentException("nonce");
      if(shared_secret == null) throw new ArgumentNullException("shared_secret");
      if(shared_secret.Length != SharedSecretSize) throw new ArgumentException("shared_secret");
      if(message == null) throw new ArgumentNullException("message");
      if(message.Length != MessageSize) throw new ArgumentException("message");
      ec_p256_encrypt(public_key, nonce, shared_secret, message);
    }
    /// <summary>
    /// The arguments reach the native function in this wrapper's own order: private_key, message,
    /// shared_secret.
    /// </summary>
    public static void decrypt(byte[] private_key, byte[] message, byte[] shared_secret) {
      if(private_key == null) throw new ArgumentNullException("private_key");
      if(private_key.Length != PrivateKeySize) throw new ArgumentException("private_key");
      if(shared_secret == null) throw new ArgumentNullException("shared_secret");
      if(shared_secret.Length != SharedSecretSize) throw new ArgumentException("shared_secret");
      if(message == null) throw new ArgumentNullException("message");
      if(message.Length != MessageSize) throw new ArgumentException("message");
      ec_p256_decrypt(private_key, message, shared_secret);
    }
  }
}
