/*
 * Builds a two-level preference tree, saves it to bytes and checks three things: the bytes load
 * back and are reachable by slash-separated paths, altered bytes are refused, and the shared
 * framework instance expands $(path) references. SaveSample gives each test a fresh array, so
 * changes made in one test never reach another.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using LorneRen.OemFrameworkNET;
using Xunit;

namespace LorroTix.Tests
{
    public class OemPreferencesTests
    {
        private static byte[] SaveSample()
        {
            var root = new OemPreferencesGroup { Name = "OEM" };
            var cse = new OemPreferencesGroup { Name = "CSE" };
            // The child group is stored under its own Name, which is what makes "OEM/CSE/Logo" a
            // valid path after loading.
            root.Groups.Add(cse.Name, cse);
            root.Preferences.Add("ProductDir", new OemPreference<string>("ProductDir", "Product"));
            cse.Preferences.Add("Logo", new OemPreference<byte[]>("Logo", new byte[] { 1, 2, 3 }));

            using (var stream = new MemoryStream())
            {
                new OemPreferences { Root = root }.Save(stream);
                return stream.ToArray();
            }
        }

        [Fact]
        public void SavedPreferencesLoadBack()
        {
            var preferences = new OemPreferences();
            preferences.Load(new MemoryStream(SaveSample()));

            Assert.Equal("Product", preferences.GetValue("OEM/ProductDir", "missing"));
            // ReadBytes(10) asks for more than was stored and returns only what the stream holds,
            // so the equality also proves the stream is exactly three bytes long.
            Assert.Equal(new byte[] { 1, 2, 3 }, new BinaryReader(preferences.GetStream("OEM/CSE/Logo")).ReadBytes(10));
            // A missing key yields null rather than an exception.
            Assert.Null(preferences.GetStream("OEM/CSE/Missing"));
        }

        [Fact]
        public void TamperedFileIsRefused()
        {
            byte[] data = SaveSample();
            data[12] ^= 0xFF;

            Assert.Throws<InvalidSignatureException>(() => new OemPreferences().Load(new MemoryStream(data)));

            // An edited file that carries a fresh plain hash of its compressed content
            data = SaveSample();
            // The test reads the Int32 at offset 4 as the content length and takes the content
            // from offset 8. It then writes a plain SHA-512 of that content at 12 + size. The load
            // must still fail, so a hash anyone can recompute does not pass the check.
            int size = BitConverter.ToInt32(data, 4);
            byte[] plainHash = SHA512.Create().ComputeHash(data, 8, size);
            Buffer.BlockCopy(plainHash, 0, data, 12 + size, plainHash.Length);
            Assert.Throws<InvalidSignatureException>(() => new OemPreferences().Load(new MemoryStream(data)));
        }

        [Fact]
        public void ShippedFileExpandsTheKeysTheCodeUses()
        {
            var oem = OemFramework.Instance;

            // Only the $(...) part is replaced and the text around it is kept, so the expected
            // values depend on the preferences the shared instance has loaded.
            Assert.Equal(@"Software\LorneRen\Config", oem.ExpandString(@"Software\$(OEM/ProductDir)\Config"));
            Assert.Equal(@"LorneRen\CSE\Cloud", oem.ExpandString("$(OEM/CSE/Cloud/RegistryRootPath)"));
            Assert.Equal(@"LorneRen\CSE\Extensions", oem.ExpandString("$(OEM/CSE/ClientSideExtensionsRegistryPath)"));
            Assert.Equal(@"LorneRen\CSE\Downloads", oem.ExpandString("$(OEM/CSE/Cloud/DownloadedInstallationsSubfolderPath)"));
            Assert.Equal(@"LorneRen\CSE\XmlData\Cloud", oem.ExpandString(@"$(OEM/CSE/XmlDataSubfolderPath)\Cloud"));
        }
    }
}
