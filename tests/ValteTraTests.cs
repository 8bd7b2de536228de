using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using EPNetAssemblyResolver;
using Mono.Data.Sqlite;
using ValteTra.Entities;
using ValteTra.Helper;
using Xunit;

namespace Tests
{
    public class ValteTraTests
    {
        [Theory]
        [InlineData(@"C:\Tools", ExclusionType.Folder, @"C:\tools\sub\a.exe", true)]
        [InlineData(@"C:\Tools", ExclusionType.Folder, @"C:\ToolsX\a.exe", false)]
        [InlineData("a.exe", ExclusionType.File, @"D:\x\A.EXE", true)]
        [InlineData("a.exe", ExclusionType.File, @"D:\x\ba.exe", false)]
        [InlineData("exe", ExclusionType.FileExtension, @"C:\y\run.exe", true)]
        [InlineData(".exe", ExclusionType.FileExtension, @"C:\y\run.exe.txt", false)]
        [InlineData("a?c.txt", ExclusionType.File, @"C:\d\abc.txt", true)]
        public void Exclusion_MatchesPathsByItsType(string pattern, ExclusionType type, string path, bool matches)
        {
            Assert.Equal(matches, new Exclusion(pattern, type).Match(path).Success);
        }

        [Fact]
        public void Exclusion_KnowsAPatternThatMatchesEverything()
        {
            Assert.True(new Exclusion("*").MatchAll());
            Assert.False(new Exclusion(@"C:\*").MatchAll());
        }

        [Fact]
        public void SQLiteDB_WritesAndReadsRowsAsText()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
            SQLiteDB.Create(path);
            using (var db = new SQLiteDB("Data Source=" + path))
            {
                db.Execute("CREATE TABLE t (name TEXT, flag BOOLEAN, ratio REAL, missing TEXT)");
                db.ExecuteScalarSecure<object>("INSERT INTO t VALUES (@name, @flag, @ratio, NULL)",
                    new SqliteParameter("@name", "it's"), new SqliteParameter("@flag", true), new SqliteParameter("@ratio", 1.5));

                NameValueCollection row = db.ExecuteReaderSecure("SELECT * FROM t WHERE name = @name", new SqliteParameter("@name", "it's")).Single();

                Assert.Equal("it's", row["name"]);
                Assert.Equal("1", row["flag"]);
                Assert.Equal("1.5", row["ratio"]);
                Assert.Null(row["missing"]);
                Assert.Equal(1L, db.ExecuteScalar<long>("SELECT COUNT(*) FROM t"));
            }
        }

        [DataContract]
        public class Sample
        {
            [DataMember] public string Name { get; set; }
            [DataMember] public int[] Values { get; set; }
        }

        [Fact]
        public void XMLHelper_RoundTripsBothSerializers()
        {
            var sample = new Sample { Name = "a<b", Values = new[] { 1, 2 } };

            string xml = XMLHelper.XMLSerialize(sample);
            Assert.StartsWith("<?xml", xml);
            Sample back = XMLHelper.XMLDeserializeObject<Sample>(xml);
            Assert.Equal(sample.Name, back.Name);
            Assert.Equal(sample.Values, back.Values);

            back = XMLHelper.DataContractDeserializeObject<Sample>(XMLHelper.DataContractSerialize(sample, false));
            Assert.Equal(sample.Name, back.Name);
            Assert.Equal(sample.Values, back.Values);
        }

        [Fact]
        public void RegistryHelper_ReadsTheShippedTreeAndWritesValues()
        {
            Assert.EndsWith(@"\TPCommon", Paths.TPCommonDirectory);

            string key = @"CheckPoint\Tests\" + Guid.NewGuid().ToString("N");
            Assert.True(RegistryHelper.TrySetValueSoftwareX86(key, "Count", 7));
            object value;
            Assert.True(RegistryHelper.TryGetValueSoftwareX86(key, "Count", out value));
            Assert.Equal(7, value);
            Assert.False(RegistryHelper.TryGetValueSoftwareX86(key, "Missing", out value));
        }
    }
}
