using System;
using System.Linq;
using System.Reflection;
using Xunit;
using Xunit.Abstractions;
namespace ChefsKiss.Tests
{
    public class TmpJC
    {
        private readonly ITestOutputHelper _o; public TmpJC(ITestOutputHelper o) { _o = o; }
        static string Dump()
        {
            var sb = new System.Text.StringBuilder();
            foreach (var t in typeof(CookingQTE.Plugin).Assembly.GetTypes())
                foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.IsLiteral || f.IsInitOnly || t.ContainsGenericParameters) continue;
                    object v; try { v = f.GetValue(null); } catch { continue; }
                    string s = v == null ? "null" : (v is System.Collections.ICollection c ? "count " + c.Count : (v.GetType().IsPrimitive || v is string || v.GetType().IsEnum ? v.ToString() : (v is UnityEngine.Object uo ? (uo ? "obj" : "destroyed") : "set")));
                    sb.AppendLine(t.FullName + "." + f.Name + " = " + s);
                }
            return sb.ToString();
        }
        [Fact]
        public void Diff()
        {
            var a = new StepTests1(); a.SqueezeReleasesInTheGoldBand("Off", "SqueezeStep"); a.Dispose();
            string d1 = Dump();
            var b = new StepTests1(); try { b.ChopCutsOnTheMarks("Off", "ChopStep", 1f); _o.WriteLine("chop ok"); } catch (Exception e) { _o.WriteLine("chop fail"); } b.Dispose();
            string d2 = Dump();
            var l1 = d1.Split('\n'); var l2 = d2.Split('\n');
            foreach (var l in l1.Except(l2)) _o.WriteLine("A " + l);
            foreach (var l in l2.Except(l1)) _o.WriteLine("B " + l);
        }
    }
}
