// Host glue for Mono's ASP.NET, not part of StormCMS: the C# compiler the site's web.config names
// (<system.codedom>). Mono compiles each template that TemplateControl.ParseControl parses from a
// string with "#line" directives whose line number its C# compiler rejects (CS1576), so every
// ParseControl call of the CMS would fail. This provider drops the "#line" directives from the
// generated sources and compiles them with Mono's own C# provider.
using System.CodeDom;
using System.CodeDom.Compiler;
using System.IO;
using System.Linq;

namespace StormCMS.Host
{
    public class CSharpCodeProvider : Microsoft.CSharp.CSharpCodeProvider
    {
        public override CompilerResults CompileAssemblyFromDom(CompilerParameters options, params CodeCompileUnit[] compilationUnits)
        {
            return CompileAssemblyFromSource(options, compilationUnits.Select(unit =>
            {
                StringWriter source = new StringWriter();
                GenerateCodeFromCompileUnit(unit, source, new CodeGeneratorOptions());
                return source.ToString();
            }).ToArray());
        }

        public override CompilerResults CompileAssemblyFromFile(CompilerParameters options, params string[] fileNames)
        {
            foreach (string file in fileNames)
                File.WriteAllText(file, withoutLinePragmas(File.ReadAllText(file)));
            return base.CompileAssemblyFromFile(options, fileNames);
        }

        public override CompilerResults CompileAssemblyFromSource(CompilerParameters options, params string[] sources)
        {
            return base.CompileAssemblyFromSource(options, sources.Select(withoutLinePragmas).ToArray());
        }

        static string withoutLinePragmas(string source)
        {
            return string.Join("\n", source.Split('\n').Where(line => !line.TrimStart().StartsWith("#line")));
        }
    }
}
