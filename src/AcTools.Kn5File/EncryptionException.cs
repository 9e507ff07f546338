using System;

namespace AcTools.Kn5File {
    /// <summary>
    /// No registered key fits a protected model's record.
    /// </summary>
    public class EncryptionException : Exception {}
}
