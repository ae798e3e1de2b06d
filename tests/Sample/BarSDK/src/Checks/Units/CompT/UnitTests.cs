/*
 * Four MSTest cases: one passes, one fails with "one and one", one is ignored, and one is in
 * category ExcludeCI.
 */
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace CompT
{
    [TestClass]
    public class UnitTests
    {
        [TestMethod]
        public void Passes() => Assert.AreEqual(2, 1 + 1);

        [TestMethod]
        public void Fails() => Assert.AreEqual(3, 1 + 1, "one and one");

        [TestMethod, Ignore]
        public void Ignored() => Assert.Fail("ignored test ran");

        [TestMethod, TestCategory("ExcludeCI")]
        public void Excluded() => Assert.Fail("excluded test ran");
    }
}
