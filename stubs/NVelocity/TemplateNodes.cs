// Part of the NVelocity stand-in: the parsed form of a template (text, references, directives)
// and of the expressions inside references and directives.
using System.Collections.Generic;

namespace NVelocity
{
    internal abstract class Node
    {
    }

    /// <summary>Text copied to the output as it stands.</summary>
    internal sealed class TextNode : Node
    {
        public string Text;
    }

    /// <summary>A reference in the text: $a, $!a, ${a}, $!{a.B(1)[2]}.</summary>
    internal sealed class ReferenceNode : Node
    {
        public Reference Reference;
    }

    /// <summary>#set($Variable = Value)</summary>
    internal sealed class SetNode : Node
    {
        public string Variable;
        public Expr Value;
    }

    /// <summary>#if(c)...#elseif(c)...#else...#end: one body per condition, then the #else body.</summary>
    internal sealed class IfNode : Node
    {
        public List<Expr> Conditions = new List<Expr>();
        public List<List<Node>> Bodies = new List<List<Node>>();
        public List<Node> Else;
    }

    /// <summary>#foreach($Variable in Source)...#end</summary>
    internal sealed class ForeachNode : Node
    {
        public string Variable;
        public Expr Source;
        public List<Node> Body;
    }

    internal abstract class Expr
    {
    }

    internal sealed class Literal : Expr
    {
        public object Value;
    }

    /// <summary>A double-quoted string literal with references or directives inside.</summary>
    internal sealed class InterpolatedString : Expr
    {
        public List<Node> Parts;
    }

    internal sealed class Unary : Expr
    {
        public string Op;
        public Expr Operand;
    }

    internal sealed class Binary : Expr
    {
        public string Op;
        public Expr Left, Right;
    }

    /// <summary>A context name followed by steps; Source is the text as written.</summary>
    internal sealed class Reference : Expr
    {
        public string Name;
        public bool Silent;
        public string Source;
        public List<Step> Steps = new List<Step>();
    }

    /// <summary>.Name (Arguments null), .Name(arguments) or [Index].</summary>
    internal sealed class Step
    {
        public string Name;
        public List<Expr> Arguments;
        public Expr Index;
    }
}
