/*
 * Checks that a folder registered with AssemblyResolver.AddDirectory becomes one that
 * Assembly.Load searches by name. The test saves a uniquely named assembly into a fresh temp
 * folder and shows that it fails to load beforehand. It then loads the assembly after registration
 * and checks that the file came from that folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using EPNetAssemblyResolver;
using Xunit;

namespace Tests
{
    public class AssemblyResolverTests
    {
        [Fact]
        public void AddDirectory_LetsAnAssemblyThatOnlyThatFolderHoldsLoadByName()
        {
            string dir = Path.Combine(Path.GetTempPath(), "resolver-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var name = new AssemblyName("ResolverProbe" + Guid.NewGuid().ToString("N"));
            AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, dir);
            builder.DefineDynamicModule(name.Name, name.Name + ".dll").DefineType("Probe", TypeAttributes.Public).CreateType();
            builder.Save(name.Name + ".dll");

            // The random assembly name means no other copy can satisfy the load, so this failure
            // shows that only the registered folder can supply it.
            Assert.Throws<FileNotFoundException>(() => Assembly.Load(name.Name));
            AssemblyResolver.AddDirectory(dir);

            Assembly loaded = Assembly.Load(name.Name);
            Assert.Equal(Path.Combine(dir, name.Name + ".dll"), loaded.Location);
            Assert.NotNull(loaded.GetType("Probe"));
        }
    }
}
