/*
 * The rules are checked here without the time server: the view's field validators, the building of
 * the student id, and the refusal of a pack whose last byte was altered. Test parallelization is
 * turned off for the whole assembly, so these tests never create forms at the same time as
 * ExamFlowTests.
 */
using System.IO;
using System.Security.Cryptography;
using Dratanix;
using Hermes.Ui;
using Xunit;

// Forms are made on one thread at a time: Mono's Windows Forms is not thread safe.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hermes.Tests {
    public class RulesTests {

        [Fact]
        public void GenerarAcceptsOnlyValidFields() {
            using (MainWindowView view = new MainWindowView()) {
                // The foreign letter is the only field that may be empty. The id and the id letter
                // both reject "".
                Assert.True(view.IsValidForeignLetter(""));
                Assert.True(view.IsValidForeignLetter("X"));
                Assert.False(view.IsValidForeignLetter("1"));

                // A leading zero and eight digits are accepted, whereas the flow tests type seven
                // digits.
                Assert.True(view.IsValidId("01234567"));
                Assert.False(view.IsValidId(""));
                Assert.False(view.IsValidId("-1"));
                Assert.False(view.IsValidId("12A"));

                Assert.True(view.IsValidIdLetter("z"));
                Assert.False(view.IsValidIdLetter(""));
                Assert.False(view.IsValidIdLetter("7"));

                Assert.True(view.IsValidText("Ana"));
                // Text made only of whitespace is rejected.
                Assert.False(view.IsValidText(" "));
            }
        }

        [Fact]
        public void GetIdJoinsSurnameNameAndNifInAscii() {
            StudentData data = new StudentData("x1234567l", "García López", "Ana", "ana@example.org");

            // Each non-ASCII letter is dropped and the space becomes "_": "García López" gives
            // "garca_lpez", then "_ana", "-" and the NIF as given.
            Assert.Equal("garca_lpez_ana-x1234567l", data.GetId());
        }

        [Fact]
        public void PackWithChangedChecksumIsRefused() {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            ExamStatus status = new ExamStatus(dir, new StudentData("12345678Z", "Pérez", "Luis", "luis@example.org"));
            Directory.CreateDirectory(status.Path);
            File.WriteAllText(Path.Combine(status.Path, "notas.txt"), "Nota: 10");
            PackUtil packUtil = new PackUtil(status, dir);
            packUtil.Create();

            byte[] pack = File.ReadAllBytes(packUtil.PackFilePath);
            // Inverting the last byte changes the content but not the length, so unpacking must
            // fail the checksum with CryptographicException instead of extracting.
            pack[pack.Length - 1] ^= 0xFF;
            File.WriteAllBytes(packUtil.PackFilePath, pack);

            UnPackUtil unPackUtil = new UnPackUtil(packUtil.PackFilePath, Path.Combine(dir, "unpacked"));
            Assert.Throws<CryptographicException>(() => unPackUtil.UnPack());
            Directory.Delete(dir, true);
        }
    }
}
