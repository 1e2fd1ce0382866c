/*
 * Wraps a native CryptoAPI key handle together with the CryptContext that owns it. The concrete
 * classes differ only in the KeyType they report, Exchange or Signature. When cleanup runs through
 * Dispose, the key asks its context to destroy it.
 */
using System;

namespace Zalmevan.ProductCore.Essentials.Certificate.Crypto
{
    // Provides the base for representing either a signature or exchange key in the Win32 CryptoAPI
    public abstract class CryptKey : DisposeableObject
    {
        #region Properties + Associated Fields

        private CryptContext ctx;

        private IntPtr handle;
        internal IntPtr Handle
        {
            get { return handle; }
        }

        public abstract KeyType Type
        {
            get;
        }

        #endregion

        #region Constructors + Destructors

        /// <summary>
        /// The constructor is internal, so only code in this assembly can create keys, and each key
        /// stays tied to the context passed in here.
        /// </summary>
        internal CryptKey(CryptContext ctx, IntPtr handle)
        {
            this.ctx = ctx;
            this.handle = handle;
        }

        protected override void CleanUp(bool viaDispose)
        {
            // When viaDispose is false, the handle is left as it is and the context is not
            // touched.
            if (viaDispose)
                ctx.DestroyKey(this);
        }

        #endregion
    }

    // See CryptKey
    public class KeyExchangeKey : CryptKey
    {
        internal KeyExchangeKey(CryptContext ctx, IntPtr handle)
            : base(ctx, handle)
        {
        }

        public override KeyType Type
        {
            get { return KeyType.Exchange; }
        }
    }

    // See CryptKey
    public class SignatureKey : CryptKey
    {
        internal SignatureKey(CryptContext ctx, IntPtr handle)
            : base(ctx, handle)
        {
        }

        public override KeyType Type
        {
            get { return KeyType.Signature; }
        }
    }
}
