using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Prisatro.Job
{
    /// <summary>
    /// String functions for job expressions: left(s, n) and right(s, n) give the first or last n
    /// characters of s, or all of s when it is shorter.
    /// </summary>
    public class XPathStringExtensionFunctions : IXsltContextFunction
    {
        private int minArgs;
        private int maxArgs;
        private XPathResultType returnType;
        private XPathResultType[] argTypes;
        private string functionName;

        public XPathStringExtensionFunctions(int minArgs, int maxArgs, XPathResultType returnType, XPathResultType[] argTypes, string functionName)
        {
            this.minArgs = minArgs;
            this.maxArgs = maxArgs;
            this.returnType = returnType;
            this.argTypes = argTypes;
            this.functionName = functionName;
        }

        public int Minargs
        {
            get { return minArgs; }
        }

        public int Maxargs
        {
            get { return maxArgs; }
        }

        public XPathResultType ReturnType
        {
            get { return returnType; }
        }

        public XPathResultType[] ArgTypes
        {
            get { return argTypes; }
        }

        public string FunctionName
        {
            get { return functionName; }
        }

        public virtual object Invoke(XsltContext xsltContext, object[] args, XPathNavigator docContext)
        {
            string text = ArgToString(args[0]);
            int length = Math.Max(0, Math.Min(text.Length, Convert.ToInt32(ArgToDouble(args[1]))));
            switch (functionName)
            {
                case "left":
                    return text.Substring(0, length);
                case "right":
                    return text.Substring(text.Length - length);
            }
            throw new NotImplementedException(functionName);
        }

        /// <summary>
        /// An argument is a string, number, boolean or node-set; a node-set gives the value of its
        /// first node, or the empty string when it is empty.
        /// </summary>
        internal static string ArgToString(object arg)
        {
            if (arg is XPathNodeIterator)
            {
                XPathNodeIterator iter = ((XPathNodeIterator)arg).Clone();
                return iter.MoveNext() ? iter.Current.Value : string.Empty;
            }
            if (arg is XPathNavigator)
            {
                return ((XPathNavigator)arg).Value;
            }
            return Convert.ToString(arg, CultureInfo.InvariantCulture);
        }

        internal static double ArgToDouble(object arg)
        {
            if (arg is double)
            {
                return (double)arg;
            }
            return double.Parse(ArgToString(arg), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// lower-case(s) gives s in lower case.
    /// </summary>
    public class LowerCaseFunction : XPathStringExtensionFunctions
    {
        public LowerCaseFunction()
            : base(1, 1, XPathResultType.String, new XPathResultType[] { XPathResultType.String }, "lower-case")
        {
        }

        public override object Invoke(XsltContext xsltContext, object[] args, XPathNavigator docContext)
        {
            return ArgToString(args[0]).ToLowerInvariant();
        }
    }

    /// <summary>
    /// ends-with(s, suffix) is true when s ends with suffix, compared ordinally.
    /// </summary>
    public class EndsWithFunction : XPathStringExtensionFunctions
    {
        public EndsWithFunction()
            : base(2, 2, XPathResultType.Boolean, new XPathResultType[] { XPathResultType.String, XPathResultType.String }, "ends-with")
        {
        }

        public override object Invoke(XsltContext xsltContext, object[] args, XPathNavigator docContext)
        {
            return ArgToString(args[0]).EndsWith(ArgToString(args[1]), StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// matches(s, pattern) is true when the regular expression pattern matches anywhere in s.
    /// </summary>
    public class MatchFunction : XPathStringExtensionFunctions
    {
        public MatchFunction()
            : base(2, 2, XPathResultType.Boolean, new XPathResultType[] { XPathResultType.String, XPathResultType.String }, "matches")
        {
        }

        public override object Invoke(XsltContext xsltContext, object[] args, XPathNavigator docContext)
        {
            return Regex.IsMatch(ArgToString(args[0]), ArgToString(args[1]));
        }
    }

    /// <summary>
    /// A $name in a job expression. The value is looked up in the context's argument list when the
    /// expression is evaluated, so it sees the job's Variable steps and the current-node,
    /// special-node and current-nodes parameters of the step being read.
    /// </summary>
    public class XPathExtensionVariable : IXsltContextVariable
    {
        private string name;

        public XPathExtensionVariable(string name)
        {
            this.name = name;
        }

        public bool IsLocal
        {
            get { return false; }
        }

        public bool IsParam
        {
            get { return false; }
        }

        public XPathResultType VariableType
        {
            get { return XPathResultType.Any; }
        }

        public object Evaluate(XsltContext xsltContext)
        {
            object value = ((JobContext)xsltContext).ArgList.GetParam(name, "");
            // An iterator is handed out as a fresh copy, so the variable can be used more than once.
            if (value is XPathNodeIterator)
            {
                return ((XPathNodeIterator)value).Clone();
            }
            // A navigator is handed out as the node-set of its one node, like current-node.
            if (value is XPathNavigator)
            {
                return ((XPathNavigator)value).Select(".");
            }
            return value;
        }
    }
}
