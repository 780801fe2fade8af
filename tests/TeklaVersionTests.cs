using System;
using Tekla.Structures.ObreZa;
using Xunit;

namespace Tests
{
    public class TeklaVersionTests
    {
        [Theory]
        [InlineData("2017 i", "2017.1")]
        [InlineData("2016 1", "2016.1")]
        [InlineData("2017", "2017.0")]
        [InlineData("Work", "2099.1")]
        [InlineData("Next", "2099.1")]
        [InlineData("99.1", "2099.1")]
        [InlineData("160.0", "2016.0")]
        [InlineData("2018 Release Candidate 2", "2018.0")]
        public void ParsesTheNamedForms(string input, string expected)
        {
            Assert.Equal(expected, new TeklaVersion(input).ToString());
        }

        [Fact]
        public void RejectsWhatCannotBeParsed()
        {
            Assert.Throws<ArgumentException>(() => new TeklaVersion("winter"));
            Assert.False(TeklaVersion.TryParse("Work", out var none));
            Assert.Null(none);
            Assert.True(TeklaVersion.TryParse(" 2019 ", out var parsed));
            Assert.Equal("2019.0", parsed.ToString());
            Assert.True(TeklaVersion.TryParse("160.0", out parsed));
            Assert.Equal(new TeklaVersion(2016, 0), parsed);
        }

        [Fact]
        public void ComparesWithNullBelowEveryVersion()
        {
            TeklaVersion none = null;
            var version = new TeklaVersion(2016, 0);
            Assert.True(version > none);
            Assert.True(version >= none);
            Assert.False(version < none);
            Assert.True(none < version);
            Assert.True(none <= version);
            Assert.False(version == none);
            Assert.True(new TeklaVersion("2017 i") > new TeklaVersion("2017"));
            Assert.Same(version, TeklaVersion.GetHighestVersion(new TeklaVersion(2016, 0), version));
        }

        [Fact]
        public void IsWithinRangeAcceptsSwappedBounds()
        {
            var version = new TeklaVersion(2018, 0);
            Assert.True(version.IsWithinRange(new TeklaVersion(2019, 0), new TeklaVersion(2017, 1)));
            Assert.True(version.IsWithinRange(version, version));
            Assert.False(version.IsWithinRange(new TeklaVersion(2019, 0), new TeklaVersion(2020, 0)));
            Assert.False(version.IsWithinRange(null, new TeklaVersion(2020, 0)));
        }

        [Fact]
        public void DescriptiveStringNamesLatestAndRefusesOtherMinors()
        {
            Assert.Equal("2017", new TeklaVersion(2017, 0).GetDescriptiveString());
            Assert.Equal("2017i", new TeklaVersion(2017, 1).GetDescriptiveString());
            Assert.Equal("latest", new TeklaVersion("Work").GetDescriptiveString());
            Assert.Throws<InvalidOperationException>(() => new TeklaVersion(2017, 2).GetDescriptiveString());
        }
    }
}
