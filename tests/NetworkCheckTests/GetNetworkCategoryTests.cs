using System;
using System.IO;
using Xunit;

namespace NetworkCheckTests
{
    /// <summary>getNetworkCategory against the network list stand-in, with its own state.</summary>
    public class GetNetworkCategoryTests : InWorkFolder
    {
        public GetNetworkCategoryTests()
        {
            // Each test points the program at its own networks file in its work folder, so a
            // category set by one test never carries into the next.
            SetVariable("NWCHECK_NETWORKS", Path.Combine(Dir, "networks.state"));
        }

        private static int Category(string args)
        {
            string output;
            return RunProgram("PELVARIX/getNetworkCategory.exe", args, out output);
        }

        [Fact]
        public void GetGivesTheCategoryLastSet()
        {
            // The get exit code is the category: 6 after set Public, 5 after set Private. With no
            // set yet it also gives 6.
            Assert.Equal(6, Category(""));
            Assert.Equal(0, Category("set Private"));
            Assert.Equal(5, Category(""));
            Assert.Equal(0, Category("set Public"));
            Assert.Equal(6, Category(""));
        }

        [Fact]
        public void SetWithAWrongCaseNameFailsAndChangesNothing()
        {
            // Category names are matched with case; a failed set exits 102 and leaves the stored
            // category as it was.
            Assert.Equal(102, Category("set private"));
            Assert.Equal(6, Category(""));
        }

        [Fact]
        public void GetWithNoAdapterUpExits101()
        {
            using (new AdapterDown(Adapter))
            {
                Assert.Equal(101, Category(""));
            }
        }

        [Fact]
        public void BadFirstArgumentPrintsUsageAndExits100()
        {
            string output;
            Assert.Equal(100, RunProgram("PELVARIX/getNetworkCategory.exe", "get Private", out output));
            Assert.Contains("usage:", output);
        }
    }
}
