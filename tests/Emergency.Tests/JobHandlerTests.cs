/*
 * Tests the core job steps against a small in-memory workspace: variables, Log formatting with
 * xe:, xs: and xn: arguments, Rename, Set, Move, Remove, While, Break and Quit. It also checks the
 * exact messages of refused steps. Workspace always builds Root with Device, Queue and Target in
 * that order, so assertions index Children[0] to [2]. Each test runs a job string through Jobs.Run
 * and checks the returned code, the log lines and the workspace.
 */
using Prisatro.Data;
using Prisatro.Job;
using Xunit;

namespace Emergency.Tests
{
    public class JobHandlerTests
    {
        /// <summary>
        /// The mixed-case names let a lower-cased ends-with select a.TXT and c.txt while b.log
        /// stays in Queue.
        /// </summary>
        private static DataObject Workspace()
        {
            DataObject root = new DataObject("Root", null, null);
            DataObject device = new DataObject("Device", null, root);
            device.SetAttribute("Serialnumber", "SN42");
            root.AddChild(device);
            DataObject queue = new DataObject("Queue", null, root);
            root.AddChild(queue);
            foreach (string file in new[] { "a.TXT", "b.log", "c.txt" })
            {
                DataObject item = new DataObject("Item", null, queue);
                item.SetAttribute("File", file);
                queue.AddChild(item);
            }
            root.AddChild(new DataObject("Target", null, root));
            return root;
        }

        [Fact]
        public void JobStepsChangeTheWorkspaceAndLog()
        {
            DataObject workspace = Workspace();
            RecordingLog log = new RecordingLog();

            // Trace: Rename turns the b.log item into a Log node. The same-value Set is accepted
            // twice, and only Overwrite replaces it with Other. Move takes a.TXT and c.txt to
            // Target. The first While loops while Target has items, removing the first each pass.
            // The second loops while Queue is non-empty and logs b.log. Break leaves the
            // always-true loop after one pass, and {1:Name} prints the node name Device. Quit
            // stops before the final Log.
            int result = Jobs.Run(
                "<Variable Name='greeting' Set='Hello' /><Variable Name='device' Set='xs:/Device' />" +
                "<Log Format='{1} {2} {3} {4} {5} {6} {7}' A1='xe:string($greeting)' A2='xe:left(string(/Device/@Serialnumber), 2)' " +
                "A3='xe:right(\"abcdef\", $length - 3)' A4='xe:lower-case(\"ABC\")' A5='xe:ends-with(\"x.sync\", \".sync\")' A6='xe:matches(\"SN42\", \"^SN[0-9]+$\")' A7='xe:string($device/@Serialnumber)' />" +
                "<Wait Seconds='0' />" +
                "<Rename Source='xs:/Queue/Item[@File=\"b.log\"]' Name='Log' />" +
                "<Set Source='xs:/Device' Name='Company' Value='ACME' />" +
                "<Set Source='xs:/Device' Name='Company' Value='ACME' />" +
                "<Set Source='xs:/Device' Name='Company' Value='Other' Overwrite='true' />" +
                "<Move Source='xn:/Queue/Item[ends-with(lower-case(@File), \".txt\")]' Target='xs:/Target' />" +
                "<While Source='xn:/Target/Item'>" +
                "  <Log Format='moved {1}' A1='xe:string($current-nodes[1]/@File)' />" +
                "  <Remove Source='xs:/Target/Item[1]' />" +
                "</While>" +
                "<While Test='xe:count(/Queue/*) &gt; 0'>" +
                "  <Log Format='queued {1}' A1='xs:/Queue/*/@File' />" +
                "  <Remove Source='xn:/Queue/*' />" +
                "</While>" +
                "<While Test='xe:true()' Base='xs:/Device'><Log Format='once {1:Name}' A1='xs:$current-node' /><Break /></While>" +
                "<Quit />" +
                "<Log Format='never' />",
                workspace, log);

            // Quit without UI returns 999.
            Assert.Equal(999, result);
            Assert.Equal(new[] { "Hello SN ef abc True True SN42", "moved a.TXT", "moved c.txt", "queued b.log", "once Device" }, log.Lines);
            Assert.Equal("Other", ((DataElement)workspace.Children[0]).GetAttribute("Company").StringValue);
            // Queue and Target must both be empty after the loops.
            Assert.Empty(workspace.Children[1].Children);
            Assert.Empty(workspace.Children[2].Children);
        }

        [Fact]
        public void StepsOnSeveralNodesReachEachOfThem()
        {
            DataObject workspace = Workspace();
            RecordingLog log = new RecordingLog();

            // An xn: source hands all three items to Move and Remove. Their count formatted with
            // D3 becomes "003".
            Jobs.Run("<Move Source='xn:/Queue/Item' Target='xs:/Target' />" +
                "<Log Format='{1} moved' A1='xe:to-string(count(/Target/Item), \"D3\")' />" +
                "<Remove Source='xn:/Target/Item' />", workspace, log);

            Assert.Equal(new[] { "003 moved" }, log.Lines);
            Assert.Empty(workspace.Children[1].Children);
            Assert.Empty(workspace.Children[2].Children);
        }

        [Fact]
        public void QuitAndBreakEndTheJobWithTheirCodes()
        {
            RecordingLog log = new RecordingLog();
            // Quit with UI returns 999888, also from inside a While Test loop. Break inside
            // f:Create ends the job with 999, and a job that runs to its end returns 0.
            Assert.Equal(999888, Jobs.Run("<Quit UI='true' /><Log Format='never' />", Workspace(), log));
            Assert.Equal(999888, Jobs.Run("<While Test='xe:true()'><Quit UI='true' /></While><Log Format='never' />", Workspace(), log));
            Assert.Equal(999, Jobs.Run("<While Test='xe:true()'><Quit /></While><Log Format='never' />", Workspace(), log));
            Assert.Equal(999, Jobs.Run("<f:Create Name='m' Path='Memory'><Break /></f:Create><Log Format='never' />", Workspace(), log));
            Assert.Equal(0, Jobs.Run("<Log Format='only' />", Workspace(), log));
            // The log is shared by all five runs, so no "never" line was written by any of them.
            Assert.Equal(new[] { "only" }, log.Lines);
        }

        /// <summary>
        /// Each refused step must throw a JobException with exactly this message. A Quit inside a
        /// While Source block is refused, although one inside a While Test loop is accepted above.
        /// A single xs: node is refused as a Move source where an xn: node set is needed.
        /// </summary>
        [Theory]
        [InlineData("<Log Format='x' A0='y' />", "A0 is always reference")]
        [InlineData("<Break />", "Break not allowed on Root")]
        [InlineData("<While Source='xs:/Device'><Quit /></While>", "Quit not allowed inside Block")]
        [InlineData("<Set Source='xs:/Device' Name='Serialnumber' Value='Other' />", "Set-Name already exists with different value")]
        [InlineData("<Move Source='xs:/Queue' Target='xs:/Target' />", "Move-Source is not XPathNodeIterator")]
        public void RefusedStepsThrow(string steps, string message)
        {
            JobException e = Assert.Throws<JobException>(() => Jobs.Run(steps, Workspace(), new RecordingLog()));
            Assert.Equal(message, e.Message);
        }
    }
}
