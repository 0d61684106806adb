/*
 * Checks that a temporary file proxy keeps its file while any reference remains and deletes it
 * after the last release.
 */
using System.IO;
using Selmetra.Thermography.IRAccess.Utilities;
using Xunit;

namespace Selmetra.Thermography.Tests.Utilities
{
    public class TemporaryFileProxyTests
    {
        [Fact]
        public void FileIsDeletedWhenLastReferenceIsReleased()
        {
            TemporaryFileProxy proxy = TemporaryFileProxy.New();
            string path = proxy.Filename;
            File.WriteAllText(path, "data");

            proxy.AddReference();
            // One reference is still held after this release, so the same proxy is returned.
            Assert.Same(proxy, proxy.ReleaseReference());
            Assert.True(File.Exists(path));

            // This release balances the reference New starts with, so null is returned.
            Assert.Null(proxy.ReleaseReference());
            Assert.False(File.Exists(path));
        }
    }
}
