namespace LorroTix.DTO.Serialization
{
    using System.Security.Cryptography;

    /// <summary>
    /// Crytographic service provider getter.
    /// </summary>
    /// <param name="privateKey">Whether private key should be used.</param>
    /// <returns>Algorithm.</returns>
    public delegate DSA CspGetter(bool privateKey);
}
