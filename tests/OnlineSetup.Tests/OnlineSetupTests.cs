using System.IO;
using Xunit;

public class OnlineSetupTests {
    [Fact]
    public void VerifyChecksSizeThenHashIgnoringCase() {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "abc");
        const string hash = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
        OnlineSetup.Verify(file, 3, hash);
        Assert.Equal("Incomplete package.", Assert.Throws<InvalidDataException>(() => OnlineSetup.Verify(file, 4, hash)).Message);
        Assert.Equal("Package verification failed.", Assert.Throws<InvalidDataException>(() => OnlineSetup.Verify(file, 3, hash.Replace('a', 'b'))).Message);
        File.Delete(file);
    }
}
