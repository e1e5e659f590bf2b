// Stand-in for NVelocity.App.VelocityEngine: evaluates a Velocity template string against a
// VelocityContext (see TemplateParser for the language understood).
using System;
using System.Collections.Generic;
using System.IO;
using Commons.Collections;

namespace NVelocity.App
{
    public class VelocityEngine
    {
        /// <summary>
        /// Checks the settings: one naming a class ("....class", "....manager") must name a type
        /// that can be loaded, as the engine would create it. Nothing else is configurable.
        /// </summary>
        public void Init(ExtendedProperties p)
        {
            foreach (KeyValuePair<string, object> e in p.Entries)
            {
                if ((e.Key.EndsWith(".class") || e.Key.EndsWith(".manager")) && e.Value is string)
                    Type.GetType((string)e.Value, true);
            }
        }

        /// <summary>
        /// Renders the template <paramref name="instring"/> into <paramref name="writer"/>;
        /// a syntax error or a failing call throws an exception naming <paramref name="logTag"/>.
        /// </summary>
        public bool Evaluate(VelocityContext context, TextWriter writer, string logTag, string instring)
        {
            List<Node> nodes = new TemplateParser(instring, logTag).Parse();
            new TemplateRenderer(context).Render(nodes, writer);
            return true;
        }
    }
}
