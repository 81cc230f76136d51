using cytaVio.Common.Misc;
using Xunit;

namespace cytaVio.Tests
{
    public class PathUtilsTests
    {
        [Fact]
        public void NormalizePathCollapsesSlashesAndUplevelPartsAndKeepsOrRemovesTheProtocol()
        {
            Assert.Equal("file:///C:/a/c/", PathUtils.NormalizePath("file:///C:/a//b/../c/", false, false));
            Assert.Equal("C:/a/b", PathUtils.NormalizePath("file:///C:/a/b", false, true));
            Assert.Equal(@"C:\a\c", PathUtils.NormalizePath(@" C:\a\\b\..\c ", true, false));
            // "a" cancels the first "..", and the two remaining ".." segments have nothing to pop,
            // so they stay at the front.
            Assert.Equal("../../x", PathUtils.NormalizePath("a/../../../x", false, false));
            // Every segment cancels out, so the result is an empty string.
            Assert.Equal("", PathUtils.NormalizePath("a/../b/..", false, false));
        }
    }
}
