/*
 * Supplies the XPath context for job attribute expressions. It resolves a few custom functions by
 * name, maps every variable reference to an extension variable object, and carries the
 * XsltArgumentList in which the job runner places variable values. ToStringFunction, one of those
 * functions, formats a number with a .NET format string.
 */
using System;

using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

namespace Prisatro.Job
{
    internal class JobContext : XsltContext
    {
        /// <summary>
        /// Shared argument list; JobHandler adds and removes current-node, special-node,
        /// current-nodes and Variable names here around evaluations.
        /// </summary>
        private XsltArgumentList m_ArgList;

        /// <summary>
        /// Leaves ArgList null; the other constructor supplies it.
        /// </summary>
        public JobContext()
        { }
        public JobContext(NameTable nt, XsltArgumentList args) : base(nt)
        { m_ArgList = args; }

        /// <summary>
        /// The unprefixed names lower-case, ends-with, matches and to-string each get a new
        /// function object. left and right match with any prefix, so myFuncs:left resolves too, and
        /// any other name gets null.
        /// </summary>
        public override IXsltContextFunction ResolveFunction(string prefix, string name, XPathResultType[] ArgTypes)
        {
            XPathStringExtensionFunctions functions = null;
            if ((prefix == "") && (name == "lower-case"))
            {
                return new LowerCaseFunction();
            }
            if ((prefix == "") && (name == "ends-with"))
            {
                return new EndsWithFunction();
            }
            if ((prefix == "") && (name == "matches"))
            {
                return new MatchFunction();
            }
            if ((prefix == "") && (name == "to-string"))
            {
                return new ToStringFunction();
            }

            if (name == "left")
            { functions = new XPathStringExtensionFunctions(2, 2, XPathResultType.String, null, "left"); }
            else if (name == "right")
            { functions = new XPathStringExtensionFunctions(2, 2, XPathResultType.String, null, "right"); }

            return functions;
        }

        /// <summary>
        /// Every name resolves and the prefix is ignored, so a:x and x name the same variable.
        /// </summary>
        public override IXsltContextVariable ResolveVariable(string prefix, string name)
        {
            return new XPathExtensionVariable(name);
        }

        /// <summary>
        /// Convert.ToBoolean(null) is false, so whitespace is not preserved for any node.
        /// </summary>
        public override bool PreserveWhitespace(XPathNavigator node)
        {
            return Convert.ToBoolean(null);
        }

        /// <summary>
        /// Convert.ToInt32(null) is 0, so every pair of documents compares as equal.
        /// </summary>
        public override int CompareDocument(string baseUri, string nextbaseUri)
        {
            return Convert.ToInt32(null);
        }

        public override bool Whitespace
        {
            get
            { return true; }
        }

        public XsltArgumentList ArgList
        {
            get { return m_ArgList; }
        }
    }

    /// <summary>
    /// Implements to-string(value, format) with exactly two arguments. The value is a number or a
    /// node set whose first node is an attribute. The format is a string or a node set whose first
    /// node gives the text.
    /// </summary>
    public class ToStringFunction : IXsltContextFunction
    {
        #region IXsltContextFunction Members

        public XPathResultType[] ArgTypes
        {
            get { return new XPathResultType[] { XPathResultType.Any }; }
        }

        public string FunctionName
        {
            get { return "to-string"; }
        }

        public object Invoke(XsltContext xsltContext, object[] args, XPathNavigator docContext)
        {
            if (args.Length != 2)
            {
                throw new ArgumentException("to-string() only takes two arguments");
            }
            object toString;
            string strFormat;

            // A node-set argument uses only its first node, which must be an attribute, and reads
            // it as a long: id="42" gives 42, while non-numeric text throws from ValueAsLong.
            if (args[0] is XPathNodeIterator)
            {
                XPathNodeIterator iter = (XPathNodeIterator)args[0];
                if (iter.MoveNext())
                {
                    XPathNavigator nav = iter.Current;
                    if (nav.NodeType == XPathNodeType.Attribute)
                    {
                        toString = nav.ValueAsLong;
                    }
                    else
                    {
                        throw new ArgumentException();
                    }
                }
                else
                {
                    throw new ArgumentException("One of argument doesn't expand as object.");
                }
            }
            else
            {
                toString = args[0];
            }

            // iter.Current.ToString() is the first node's string value, so format text can come
            // from the document.
            if (args[1] is string)
            {
                strFormat = (string)args[1];
            }
            else if (args[1] is XPathNodeIterator)
            {
                XPathNodeIterator iter = (XPathNodeIterator)args[1];
                if (iter.MoveNext())
                {
                    strFormat = iter.Current.ToString();
                }
                else
                {
                    throw new ArgumentException("One of argument doesn't expand as string.");
                }
            }
            else
            {
                throw new ArgumentException("args1 has to be string");
            }

            // Numeric values are formatted with the .NET format string, for example 42 with "D5"
            // gives "00042", also as an XPath number (a double) without fraction; any other type
            // ignores the format.
            if (toString is double && (double)toString == Math.Floor((double)toString))
            {
                return ((long)(double)toString).ToString(strFormat);
            }
            else if (toString is long)
            {
                return ((long)toString).ToString(strFormat);
            }
            else if (toString is int)
            {
                return ((int)toString).ToString(strFormat);
            }
            else if (toString is uint)
            {
                return ((uint)toString).ToString(strFormat);
            }

            // Strings, booleans and doubles with a fraction come back in their default ToString
            // form, ignoring the format; for example true gives "True".
            return toString.ToString();
        }

        public int Maxargs
        {
            get { return 2; }
        }

        public int Minargs
        {
            get { return 2; }
        }

        public XPathResultType ReturnType
        {
            get { return XPathResultType.String; }
        }

        #endregion
    }
}
