/*
 * Walks a job document and carries out its sibling steps in order against a workspace tree. Each
 * element's attributes are first evaluated into a JobAttributes map, either as plain text or as
 * XPath against the workspace with the shared JobContext; the xs:, xn: and xe: prefixes mark the
 * XPath forms. The element's namespace then picks either a registered IJobHandler or the built-in
 * job.v1 commands, such as variable, set, move and while. Elements with children and while loops
 * recurse into Run with a new source, and integer results carry break and quit back up. The
 * JobContext argument list is shared state: node variables are added and removed around each
 * step's attribute evaluation, while Variable steps leave values for later steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.Threading;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;

using Prisatro.Application;
using Prisatro.Data;

namespace Prisatro.Job
{
    internal class JobHandler
    {
        /// <summary>
        /// One context serves all steps, so a value set by a Variable step stays visible to every
        /// later expression in the run.
        /// </summary>
        protected JobContext jobContext;
        protected ILog log;

        /// <summary>
        /// Maps an element's namespace URI to the handler that runs it; Add throws on a duplicate
        /// key.
        /// </summary>
        public Dictionary<string, IJobHandler> Handler;

        public JobHandler(ILog log)
        {
            this.log = log;
            this.Handler = new Dictionary<string, IJobHandler>();
            // Each registered namespace has one handler instance, reused for all its elements and
            // for every run.
            this.Handler.Add("urn:rensatro:genericfile.v1", new GenericFileJob());
            this.Handler.Add("urn:rensatro:genericfolder.v1", new GenericFolderJob());
            this.Handler.Add("urn:rensatro:ziparchive.v1", new ZipArchiveJob());
            this.Handler.Add("urn:rensatro:cryptfile.v1", new CryptFileJob());
            this.Handler.Add("urn:rensatro:webrequest.v1", new WebrequestJob());

            XsltArgumentList arguments = new XsltArgumentList();
            // length is preset to 5 for expressions, and myFuncs is bound as a prefix.
            arguments.AddParam("length", "", 5);
            this.jobContext = new JobContext(new NameTable(), arguments);
            this.jobContext.AddNamespace("myFuncs", "http://myXPathExtensionFunctions");

        }

        /// <summary>
        /// Moves the caller's navigator from the job element to its first child, so the children
        /// run as a sibling sequence with the workspace as source. A job without children leaves
        /// the navigator in place, and the job element itself runs as a single step.
        /// </summary>
        public int RunJob(XPathNavigator workspace, XPathNavigator job)
        {
            job.MoveToFirstChild();
            return Run(job, workspace, workspace);
        }

        public void StopJob()
        { }

        /// <summary>
        /// Returns 0 after the last sibling; 999 for break or quit and 999888 for quit with UI, and
        /// a quit's value propagates out of while loops.
        /// </summary>
        private int Run(XPathNavigator jobsNavigator, XPathNavigator workspace, object source)
        {
            // Scratch values for remove, set, move and while; each command assigns them before
            // reading them.
            XPathNodeIterator _sources = null;
            XPathNavigator _source = null;
            DataElement _parent;

            bool again = false;
            // One map is reused for every sibling and cleared at each step's start. A recursive
            // Run has its own map, so children cannot change the map their parent later passes to
            // End.
            JobAttributes attributes = new JobAttributes();
            do
            {
                again = false;
                // An alias, not a copy: moving jobNavigator moves jobsNavigator, which is why
                // every branch that descends into attributes or children climbs back before the
                // loop's MoveToNext.
                XPathNavigator jobNavigator = jobsNavigator;
                // Comment nodes are skipped but still stepped past by MoveToNext.
                if (jobNavigator.NodeType != XPathNodeType.Comment)
                {
                    attributes.Clear();
                    attributes.Add("Source", source);
                    attributes.Add("Base", source);
                    if (jobNavigator.MoveToFirstAttribute())
                    {
                        // A step whose attribute failed left its variables behind; AddParam throws
                        // on a name that exists.
                        this.jobContext.ArgList.RemoveParam("current-node", "");
                        this.jobContext.ArgList.RemoveParam("special-node", "");
                        this.jobContext.ArgList.RemoveParam("current-nodes", "");
                        // The incoming source is placed in the argument list: a single node as
                        // current-node, plus special-node when its underlying object is navigable,
                        // or a node set as current-nodes.
                        if (source is XPathNavigator)
                        {
                            this.jobContext.ArgList.AddParam("current-node", "", ((XPathNavigator)source).Select("."));
                            if (((XPathNavigator)source).UnderlyingObject is IXPathNavigable)
                            {
                                XPathNavigator underlyingNavigator = ((IXPathNavigable)((XPathNavigator)source).UnderlyingObject).CreateNavigator();
                                this.jobContext.ArgList.AddParam("special-node", "", underlyingNavigator.Select("."));
                            }
                        }
                        else if (source is XPathNodeIterator)
                        {
                            this.jobContext.ArgList.AddParam("current-nodes", "", source);
                        }

                        do
                        {
                            // A0 is refused because the log command puts the workspace in format
                            // slot 0.
                            if (jobNavigator.Name.Equals("A0"))
                            { throw new JobException("A0 is always reference"); }
                            else if (jobNavigator.Value.StartsWith("xs:"))
                            {
                                // xs: keeps the first matching node or null. All three XPath forms
                                // are evaluated on the workspace navigator, not the current
                                // source, so relative paths start at the workspace position.
                                XPathExpression expression = workspace.Compile(jobNavigator.Value.Substring(3));
                                expression.SetContext(this.jobContext);
                                attributes[jobNavigator.Name] = workspace.SelectSingleNode(expression);
                            }
                            else if (jobNavigator.Value.StartsWith("xn:"))
                            {
                                XPathExpression expression = workspace.Compile(jobNavigator.Value.Substring(3));
                                expression.SetContext(this.jobContext);
                                // xn: keeps the lazy node iterator, which later commands such as
                                // remove, move and while consume.
                                attributes[jobNavigator.Name] = workspace.Select(expression);
                            }
                            else if (jobNavigator.Value.StartsWith("xe:"))
                            {
                                XPathExpression expression = workspace.Compile(jobNavigator.Value.Substring(3));
                                expression.SetContext(this.jobContext);
                                // xe: keeps Evaluate's raw result, a double, string, bool or node
                                // iterator, as tested by While.
                                attributes[jobNavigator.Name] = workspace.Evaluate(expression);
                            }
                            else
                            {
                                attributes[jobNavigator.Name] = jobNavigator.Value;
                            }
                        } while (jobNavigator.MoveToNextAttribute());
                        // Returns from the last attribute to the element, so the namespace checks
                        // and MoveToNext below act on the element.
                        jobNavigator.MoveToParent();
                        this.jobContext.ArgList.RemoveParam("current-node", "");
                        this.jobContext.ArgList.RemoveParam("special-node", "");
                        this.jobContext.ArgList.RemoveParam("current-nodes", "");
                    }
                    // Registered namespaces go to their handler; otherwise only job.v1 commands
                    // run, and elements of any other namespace do nothing.
                    if (Handler.ContainsKey(jobNavigator.NamespaceURI))
                    {
                        string nsURI = jobNavigator.NamespaceURI;
                        string localName = jobNavigator.LocalName;
                        if (jobNavigator.MoveToFirstChild())
                        {
                            // An element with children gets Begin/End calls around a recursive run
                            // of its children, using Base as their source; a break or quit among
                            // them ends this block and is handed on after the End call.
                            Handler[nsURI].ExecuteJob("Begin" + localName, attributes);
                            // Base is read after attribute evaluation, so a Base attribute
                            // redirects the children's source.
                            int result = Run(jobNavigator, workspace, attributes["Base"]);
                            // The recursive Run leaves the navigator on the last child, so this
                            // climbs back before End and before MoveToNext.
                            jobNavigator.MoveToParent();
                            Handler[nsURI].ExecuteJob("End" + localName, attributes);
                            if (result != 0)
                            { return result; }
                        }
                        else
                        {
                            if (nsURI != jobNavigator.NamespaceURI) { throw new Exception("Nur sicherheitshalber vergleich ob durch movetofirstchild geändert"); }
                            if (localName != jobNavigator.LocalName) { throw new Exception("Nur sicherheitshalber vergleich ob durch movetofirstchild geändert"); }
                            // A leaf element gets one call with its local name; for example an
                            // element named Copy in a registered namespace gets ExecuteJob("Copy",
                            // attributes).
                            Handler[jobNavigator.NamespaceURI].ExecuteJob(jobNavigator.LocalName, attributes);
                        }
                    }
                    else
                    {
                        string nsURI = jobNavigator.NamespaceURI;
                        switch (nsURI)
                        {
                            case "urn:rensatro:job.v1":
                                // Command names match ignoring case, and unknown names in this
                                // namespace do nothing.
                                switch (jobNavigator.LocalName.ToLower())
                                {
                                    case "variable":
                                        // RemoveParam comes first because AddParam throws on an
                                        // existing name, so a later Variable with the same Name
                                        // replaces the value. The element's prefix serves as the
                                        // parameter namespace, and Set is stored as evaluated, for
                                        // example as a node set from xn:.
                                        this.jobContext.ArgList.RemoveParam(attributes.GetString("Name", null), jobNavigator.Prefix);
                                        this.jobContext.ArgList.AddParam(attributes.GetString("Name", null), jobNavigator.Prefix, attributes["Set"]);
                                        break;
                                    case "wait":
                                        // Seconds is whole seconds and blocks the thread:
                                        // Seconds="3" sleeps 3000 ms, and text that is not an int
                                        // throws from GetInt.
                                        if (attributes.ContainsKey("Seconds"))
                                        { Thread.Sleep(attributes.GetInt("Seconds", 0) * 1000); }
                                        break;
                                    case "log":
                                        {
                                            // Placeholder {0} is the workspace, and {1} to {9} are
                                            // attributes A1 to A9, with missing ones null. The
                                            // format is applied through XmlFormatter.
                                            object[] args = new object[10];
                                            args[0] = workspace;
                                            for (int index = 1; index < 10; index++)
                                            {
                                                if (attributes.ContainsKey("A" + index))
                                                { args[index] = attributes["A" + index]; }
                                            }
                                            this.log.Info(string.Format(new XmlFormatter(), attributes["Format"].ToString(), args));
                                            break;
                                        }
                                    case "rename":
                                        // Renames the single data element beneath Source; a node
                                        // set or a node without an IDataElement throws.
                                        if (attributes["Source"] is XPathNavigator)
                                        {
                                            IDataElement _sourceElement = ((XPathNavigator)attributes["Source"]).UnderlyingObject as IDataElement;
                                            if (_sourceElement == null)
                                            { throw new NotImplementedException("Remove-Source"); }
                                            else
                                            { _sourceElement.Name = attributes["Name"].ToString(); }
                                        }
                                        else
                                        { throw new NotImplementedException("Remove-Source"); }
                                        break;
                                    case "remove":
                                        if (!attributes.ContainsKey("Source"))
                                        { throw new JobException("missing Remove-Source"); }
                                        else if (attributes["Source"] is XPathNodeIterator)
                                        {
                                            _sources = (XPathNodeIterator)attributes["Source"];
                                            // The matches are taken before any is deleted, since a
                                            // deletion changes the tree that the iterator walks;
                                            // progress is printed every 100 positions.
                                            List<XPathNavigator> matches = _sources.Cast<XPathNavigator>().Select(found => found.Clone()).ToList();
                                            for (int position = 1; position <= matches.Count; position++)
                                            {
                                                _source = matches[position - 1];
                                                _source.DeleteSelf();
                                                _source = null;
                                                if (position % 100 == 0)
                                                { Console.WriteLine("Remove: {0}", position); }
                                            }
                                        }
                                        else
                                        {
                                            if (attributes["Source"] is XPathNavigator)
                                            {
                                                // A single node is removed through the data model by
                                                // detaching its element from its parent.
                                                IDataElement _sourceElement = ((XPathNavigator)attributes["Source"]).UnderlyingObject as IDataElement;
                                                if (_sourceElement == null)
                                                { throw new NotImplementedException("Remove-Source"); }
                                                else
                                                { _sourceElement.Parent.RemoveChild(_sourceElement); }
                                            }
                                            else
                                            { throw new NotImplementedException("Remove-Source"); }
                                        }
                                        break;
                                    case "set":
                                        {
                                            // Set needs a single node and a string Name, given as
                                            // literal text or from an xe: string expression. Value
                                            // may be any evaluated object and is stored as is.
                                            if ((!attributes.ContainsKey("Source")) || (!(attributes["Source"] is XPathNavigator)))
                                            { throw new JobException("Set-Source is not XPathNavigator"); }
                                            if (!(attributes["Name"] is String))
                                            { throw new JobException("Set-Name is not String"); }
                                            _source = (XPathNavigator)attributes["Source"];
                                            if (_source.UnderlyingObject is DataElement)
                                            {
                                                DataElement _sourceElement = (DataElement)_source.UnderlyingObject;
                                                if (_sourceElement.HasAttribute(attributes["Name"].ToString()))
                                                {
                                                    // Without Overwrite, an existing attribute with an
                                                    // equal string value is left alone: existing "5"
                                                    // with Value="5" continues to the next sibling, and
                                                    // a different value throws.
                                                    if (!attributes.GetBoolean("Overwrite", false))
                                                    {
                                                        if (_sourceElement.GetAttribute(attributes["Name"].ToString()).StringValue == attributes["Value"].ToString())
                                                        { continue; }
                                                        else
                                                        { throw new JobException("Set-Name already exists with different value"); }
                                                    }
                                                    // Reached only with Overwrite true, replacing the
                                                    // old value.
                                                    _sourceElement.SetAttribute(attributes["Name"].ToString(), attributes["Value"]);
                                                }
                                                else
                                                { _sourceElement.SetAttribute(attributes["Name"].ToString(), attributes["Value"]); }
                                            }
                                            else
                                            { throw new NotImplementedException("Set implements only NavElement"); }
                                        }
                                        break;
                                    case "move":
                                        // Move takes a node set to one target element; each node
                                        // is deleted from its place and appended to the target's
                                        // Children, with Parent set to the target.
                                        if ((!attributes.ContainsKey("Source")) || (!(attributes["Source"] is XPathNodeIterator)))
                                        { throw new JobException("Move-Source is not XPathNodeIterator"); }
                                        if ((!attributes.ContainsKey("Target")) || (!(attributes["Target"] is XPathNavigator)))
                                        { throw new JobException("Move-Target is not XPathNavigator"); }
                                        else
                                        {
                                            XPathNavigator _target = (XPathNavigator)attributes["Target"];
                                            if (!(_target.UnderlyingObject is DataElement))
                                            { throw new JobException("Add-Parent does not implement NavElement"); }
                                            else
                                            {
                                                _parent = (DataElement)_target.UnderlyingObject;
                                                _sources = (XPathNodeIterator)attributes["Source"];
                                                // The matches are taken before any is moved, since a
                                                // move changes the tree that the iterator walks.
                                                foreach (XPathNavigator match in _sources.Cast<XPathNavigator>().Select(found => found.Clone()).ToList())
                                                {
                                                    _source = match;
                                                    // The element is captured before DeleteSelf so it
                                                    // can be reattached under the target.
                                                    DataElement _sourceElement = (DataElement)_source.UnderlyingObject;
                                                    _source.DeleteSelf();
                                                    _sourceElement.Parent = _parent;
                                                    _parent.Children.Add(_sourceElement);
                                                }
                                            }
                                        }
                                        break;
                                    case "while":
                                        {
                                            _sources = null;
                                            _source = null;
                                            bool runWhileLoop = false;
                                            object whileSource = null;
                                            // Test takes precedence over Source. Test passes as a
                                            // true bool, a non-empty node set or a single node,
                                            // and the body then runs with Base as source; a false,
                                            // empty or null Test ends the loop.
                                            if (attributes.ContainsKey("Test"))
                                            {
                                                if (attributes["Test"] != null)
                                                {
                                                    if (attributes["Test"] is bool)
                                                    {
                                                        if ((bool)attributes["Test"])
                                                        {
                                                            runWhileLoop = true;
                                                            whileSource = attributes["Base"];
                                                        }
                                                    }
                                                    else if (attributes["Test"] is XPathNodeIterator)
                                                    {
                                                        if (((XPathNodeIterator)attributes["Test"]).Count > 0)
                                                        {
                                                            runWhileLoop = true;
                                                            whileSource = attributes["Base"];
                                                        }
                                                    }
                                                    else if (attributes["Test"] is XPathNavigator)
                                                    {
                                                        runWhileLoop = true;
                                                        whileSource = attributes["Base"];
                                                    }
                                                    else
                                                    { throw new NotImplementedException("While-Test"); }
                                                }
                                            }
                                            else if (attributes.ContainsKey("Source"))
                                            {
                                                // Without Test, Source decides and also becomes the
                                                // body's source. Since Source defaults to the
                                                // incoming source, a while with neither attribute
                                                // tests the incoming source.
                                                if (attributes["Source"] != null)
                                                {
                                                    if (attributes["Source"] is XPathNodeIterator)
                                                    {
                                                        _sources = (XPathNodeIterator)attributes["Source"];
                                                        // Count runs over a clone, so the iterator handed to
                                                        // the body still starts at its first node.
                                                        if (_sources.Count > 0)
                                                        {
                                                            runWhileLoop = true;
                                                            whileSource = _sources;
                                                        }
                                                    }
                                                    else if (attributes["Source"] is XPathNavigator)
                                                    {
                                                        runWhileLoop = true;
                                                        whileSource = attributes["Source"];
                                                    }
                                                    else
                                                    { throw new NotImplementedException("While-Source"); }
                                                }
                                            }

                                            if (runWhileLoop)
                                            {
                                                // A quit in the loop (allowed only where the loop runs
                                                // on the workspace) ends the job, a break only the loop.
                                                bool quitAllowed = whileSource is XPathNavigator && ((XPathNavigator)whileSource).IsSamePosition(workspace);
                                                // RunFromCache applies only when the job navigator
                                                // is a CachedNavigator, and the result handling
                                                // matches the plain branch below.
                                                if (attributes.GetBoolean("RunFromCache", false) && (jobNavigator as CachedNavigator) != null)
                                                {
                                                    CachedNavigator cachedNav = (jobNavigator as CachedNavigator);
                                                    cachedNav.MoveToFirstChild(true);
                                                    int result = Run(cachedNav, workspace, whileSource);
                                                    cachedNav.MoveToParent();
                                                    if (result == 0)
                                                    { }
                                                    else if (result == 999888 || quitAllowed)
                                                    { return result; }
                                                    else
                                                    { break; }
                                                }
                                                else
                                                {
                                                    jobNavigator.MoveToFirstChild();
                                                    int result = Run(jobNavigator, workspace, whileSource);
                                                    jobNavigator.MoveToParent();
                                                    if (result == 999888 || (result != 0 && quitAllowed))
                                                    { return result; }
                                                    if (result != 0)
                                                    { break; }
                                                }
                                                // After a completed pass, again re-runs this same
                                                // element without MoveToNext, so its attributes,
                                                // Test included, are evaluated afresh. A break from
                                                // the body skips this and leaves only the switch,
                                                // ending the loop.
                                                again = true;
                                                break;
                                            }
                                            break;
                                        }
                                    case "foreach":
                                        throw new NotImplementedException("foteach");
                                    case "upgrade":
                                        throw new NotImplementedException();
                                    case "if":
                                        throw new NotImplementedException("if");
                                    case "throw":
                                        throw new Exception("XXX");
                                    case "break":
                                        // Break returns 999 to the enclosing block or while, but
                                        // is refused when the source is the document root.
                                        if (source != null && source is XPathNavigator && ((XPathNavigator)source).NodeType == XPathNodeType.Root)
                                        { throw new JobException("Break not allowed on Root"); }
                                        else
                                        { return 999; }
                                    case "quit":
                                        // Quit is allowed only where the source is null or the
                                        // workspace node itself. UI="true" returns 999888, which
                                        // enclosing while loops always hand upward.
                                        if (source != null && (!(source is XPathNavigator) || !((XPathNavigator)source).IsSamePosition(workspace)))
                                        { throw new JobException("Quit not allowed inside Block"); }
                                        else if (attributes.GetBoolean("UI", false))
                                        { return 999888; }
                                        else
                                        { return 999; }
                                }
                                break;
                        }
                    }
                }
            }
            while (again || jobsNavigator.MoveToNext());
            return 0;
        }
    }
}
