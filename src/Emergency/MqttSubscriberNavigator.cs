/*
 * An XPathNavigator whose current node lives on a remote peer reached over MQTT. Each remote move
 * publishes a request on em/<clientId>/reqjob and blocks until the reply arrives on
 * em/<clientId>/job. The receive handler stores the reply text and signals an AutoResetEvent.
 * HandleMove waits on that event, checks the reply's id and action, and loads node type, name,
 * value, child flag and attribute list into fields. Attribute navigation runs locally from that
 * list, so only element moves and InnerXml/OuterXml cost a round trip, and only one request may be
 * outstanding at a time.
 */
using System;
using System.Xml;
using System.Xml.XPath;
using System.Threading;
using System.Threading.Tasks;
using System.Text;
using System.Collections.Generic;
using MQTTnet.Client;
using MQTTnet.Protocol;

namespace Emergency {

   public class MqttSubscriberNavigator : XPathNavigator {
      private string currentName;
      private string currentValue;
      private bool hasChildren;
      private IMqttClient mqttClient;
      /// <summary>
      /// Last reply payload from the handler, where null means no reply is pending. It is written
      /// on the MQTT receive path, then read and cleared by HandleMove.
      /// </summary>
      private string changedMsg;
      /// <summary>
      /// XPathNodeType.All marks that no node has been loaded yet.
      /// </summary>
      private XPathNodeType currentNodeType = XPathNodeType.All;
      /// <summary>
      /// Attributes of the current node as raw "name=value" strings, split at the first '='.
      /// </summary>
      private List<string> attributeData = new List<string>();
      /// <summary>
      /// -1 while positioned on the node itself; otherwise the index into attributeData of the
      /// current attribute.
      /// </summary>
      private int activeAttribute = -1;
      /// <summary>
      /// Request counter, sent as "ID" plus eight hex digits so that replies can be matched to
      /// requests.
      /// </summary>
      private int id = 1;
      /// <summary>
      /// Auto-reset, so each Set by the handler releases exactly one wait in HandleMove.
      /// </summary>
      private AutoResetEvent receivedEvent = new AutoResetEvent(false);
      /// <summary>
      /// Holds prefix-to-URI pairs received with a Root node and also supplies NameTable.
      /// </summary>
      private XmlNamespaceManager namespaceManager = new XmlNamespaceManager(new NameTable());

      public MqttSubscriberNavigator(IMqttClient mqttClient) {
         this.mqttClient = mqttClient;

         // The handler is attached before subscribing, and the subscribe is waited on, so the
         // constructor returns only once the reply topic is active.
         this.mqttClient.ApplicationMessageReceivedAsync += MqttClient_ApplicationMessageReceivedAsync;
         this.mqttClient.SubscribeAsync("em/" + this.mqttClient.Options.ClientId + "/job", MqttQualityOfServiceLevel.AtMostOnce).Wait();
      }

      public void End() {
         // The unsubscribe is started but not awaited, and the handler is detached right after.
         mqttClient.UnsubscribeAsync("em/" + mqttClient.Options.ClientId + "/job");
         mqttClient.ApplicationMessageReceivedAsync -= MqttClient_ApplicationMessageReceivedAsync;
      }

      /// <summary>
      /// Payloads have the form id|action|…, and only the action between the first two '|' is
      /// examined here; "ID00000001|MoveToNext|True|…" yields "MoveToNext". Known actions are
      /// stored for HandleMove. Any other action throws from the handler before the event is set.
      /// </summary>
      Task MqttClient_ApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs arg) {
         string topic = arg.ApplicationMessage.Topic;
         if (topic.StartsWith("em/") && topic.EndsWith("/job")) {
            string info = Encoding.UTF8.GetString(arg.ApplicationMessage.Payload, 0, arg.ApplicationMessage.Payload.Length);
            int sep1 = info.IndexOf('|');
            int sep2 = info.IndexOf('|', sep1 + 1);
            string action = info.Substring(sep1 + 1, sep2 - sep1 - 1);

            switch (action) {
            case "MoveToFirstAttribute":
            case "MoveToFirstChild":
            case "MoveToNext":
            case "MoveToNextAttribute":
            case "MoveToParent":
            case "InnerXml":
            case "OuterXml":
               changedMsg = info;
               break;

            default:
               throw new NotImplementedException("MQTT received");
            }
            receivedEvent.Set();
         }
         return Task.CompletedTask;
      }

      public override XmlNameTable NameTable {
         get { return namespaceManager.NameTable; }
      }
      public override XPathNodeType NodeType {
         get {
            // On an attribute, the type is Attribute whatever type the element has.
            if (activeAttribute >= 0) { return XPathNodeType.Attribute; }
            return currentNodeType;
         }
      }
      public override string LocalName {
         get {
            if (activeAttribute >= 0) { throw new InvalidOperationException(); }
            // Splits at the first colon: "x:item" gives "item". A name without a colon, or one
            // starting with a colon, is returned whole.
            int p = currentName.IndexOf(':');
            if (p > 0) {
               return currentName.Substring(p + 1);
            }
            return currentName;
         }
      }

      public override string Name {
         get {
            if (activeAttribute >= 0) {
               // The attribute name is the text before the first '='; "id=7" gives "id". Element
               // names keep any prefix.
               int p = attributeData[activeAttribute].IndexOf('=');
               return attributeData[activeAttribute].Substring(0, p);
            }
            return currentName;
         }
      }

      public override string NamespaceURI {
         get {
            if (activeAttribute >= 0) { throw new InvalidOperationException(); }
            // Resolves the prefix against namespaces registered from Root replies; an empty prefix
            // looks up the default namespace.
            return namespaceManager.LookupNamespace(Prefix);
         }
      }

      public override string Prefix {
         get {
            if (activeAttribute >= 0) { throw new InvalidOperationException(); }
            // "x:item" gives "x"; a name without a colon gives an empty string.
            int p = currentName.IndexOf(':');
            if (p > 0) {
               return currentName.Substring(0, p);
            }
            return String.Empty;
         }
      }

      public override string BaseURI { get { throw new NotImplementedException(); } }
      public override bool IsEmptyElement { get { throw new NotImplementedException(); } }

      public override string Value {
         get {
            if (activeAttribute >= 0) {
               // Everything after the first '=' is the value, so "a=b=c" gives "b=c".
               int p = attributeData[activeAttribute].IndexOf('=');
               return attributeData[activeAttribute].Substring(p + 1);
            } else {
               return currentValue;
            }
         }
      }

      public override XPathNavigator Clone() {
         throw new InvalidOperationException("Clone is not possible for Mqtt");
      }

      public override bool IsSamePosition(XPathNavigator other) {
         throw new NotImplementedException();
      }

      protected void ClearValues() {
         currentNodeType = XPathNodeType.All;
         currentName = null;
         currentValue = null;
         hasChildren = false;
         attributeData.Clear();
         activeAttribute = -1;
      }

      /// <summary>
      /// One request/reply round trip that loads the reply into the fields. After splitting on '|',
      /// [0] is the id, [1] the action and [2] the result. For False/True, [3] is the node type
      /// name, [4] the name, [5] the value, [6] starts with '+' if there are children, [7] is the
      /// entry count and [8..] the entries. Returns true for True and Xml, false for False.
      /// </summary>
      protected bool HandleMove(string action) {
         // A reply still stored is given 6 seconds to be consumed. If it remains, it is dropped
         // together with any pending signal, and the call fails.
         if (changedMsg != null) {
            Thread.Sleep(6000);
            if (changedMsg != null) {
               changedMsg = null;
               receivedEvent.Reset();
               throw new Exception("MQTT other request active");
            }
         }

         // The id is taken before incrementing, so id 26 gives "ID0000001A".
         string requestId = "ID" + id.ToString("X8");
         id++;
         byte[] payload = Encoding.UTF8.GetBytes(string.Format("{0}|{1}", requestId, action));
         // The publish is waited on; with AtMostOnce, a lost request shows up only as the timeout
         // below.
         mqttClient.PublishBinaryAsync("em/" + mqttClient.Options.ClientId + "/reqjob", payload, MqttQualityOfServiceLevel.AtMostOnce).Wait();
         int timeoutCounter = 0;
         // Waits in 500 ms slices so a dropped connection is noticed early. The counter permits 12
         // failed waits, about 6 s, before timing out. The loop also ends if a reply was stored
         // without its signal being caught.
         do {
            if (receivedEvent.WaitOne(500, false)) {
               break; // got it!!
            }
            if (!mqttClient.IsConnected) {
               throw new Exception("MQTT disconnected");
            }
            if (timeoutCounter++ > 10) {
               throw new Exception("MQTT timeout");
            }
         } while (changedMsg == null);
         string msg = changedMsg;
         changedMsg = null;
         string[] parts = msg.Split(new char[] { '|' });
         // The reply has already been cleared, so after this rejection the next call starts
         // without a leftover reply.
         if (parts[0] != requestId) {
            throw new Exception("MQTT changedMsg has wrong id");
         }
         if (parts[1] != action) {
            throw new Exception("MQTT changedMsg has wrong action");
         }
         // False means the move did not happen. The fields are still reloaded from the reply, and
         // activeAttribute is left unchanged.
         if (parts[2] == "False") {
            currentNodeType = (XPathNodeType)Enum.Parse(typeof(XPathNodeType), parts[3]);
            currentName = parts[4];
            currentValue = parts[5];
            hasChildren = parts[6][0] == '+';
            attributeData.Clear();
            // For a Root node the entries are "prefix=uri" namespace declarations, registered once
            // per prefix (the first wins), so attributeData stays empty.
            if (currentNodeType == XPathNodeType.Root) {
               int count = int.Parse(parts[7]);
               for (int i = 0; i < count; i++) {
                  string an = parts[8 + i];
                  int p = an.IndexOf('=');
                  string key = an.Substring(0, p);
                  if (!namespaceManager.HasNamespace(key)) {
                     namespaceManager.AddNamespace(key, an.Substring(p + 1));
                  }
               }
            } else {
               int count = int.Parse(parts[7]);
               for (int i = 0; i < count; i++) {
                  attributeData.Add(parts[8 + i]);
               }
            }

            return false;
         }
         // "ID00000002|MoveToFirstChild|True|Element|item||+|1|id=7" loads an element named item
         // with an empty value, children and one attribute id=7.
         if (parts[2] == "True") {
            currentNodeType = (XPathNodeType)Enum.Parse(typeof(XPathNodeType), parts[3]);
            currentName = parts[4];
            currentValue = parts[5];
            hasChildren = parts[6][0] == '+';
            attributeData.Clear();
            activeAttribute = -1; // the move left the attribute
            int count = int.Parse(parts[7]);
            for (int i = 0; i < count; i++) {
               attributeData.Add(parts[8 + i]);
            }
            return true;
         }
         // Only currentValue changes; node type, name and attributes keep what the last move
         // loaded.
         if (parts[2] == "Xml") {
            parts = msg.Split(new char[] { '|' }, 4); // the Xml Value may contain the | char
            currentValue = parts[3];
            return true;
         }
         throw new Exception("MQTT result has wrong format");
      }

      public override bool MoveTo(XPathNavigator other) {
         throw new NotImplementedException();
      }

      public override bool MoveToFirstAttribute() {
         // Needs no round trip: it positions on the first entry of attributeData.
         if (attributeData.Count == 0) { return false; }
         activeAttribute = 0;
         return true;
      }

      public override bool MoveToFirstChild() {
         // Skips the round trip when the last reply said the node has no children.
         if (!hasChildren) { return false; }
         return HandleMove("MoveToFirstChild");
      }

      public override bool MoveToFirstNamespace(XPathNamespaceScope namespaceScope) {
         throw new NotImplementedException();
      }

      public override bool MoveToId(string id) {
         throw new NotImplementedException();
      }

      public override bool MoveToNext() {
         // Always a round trip; activeAttribute is not checked first.
         return HandleMove("MoveToNext");
      }

      public override bool MoveToNextAttribute() {
         // Valid only while on an attribute. Past the last entry it returns false and stays on the
         // last attribute.
         if (activeAttribute == -1) { throw new InvalidOperationException(); }
         if (activeAttribute + 1 < attributeData.Count) {
            activeAttribute++;
            return true;
         }
         return false;
      }

      public override bool MoveToNextNamespace(XPathNamespaceScope namespaceScope) {
         throw new NotImplementedException();
      }

      public override bool MoveToParent() {
         // From an attribute, the parent is the element already loaded, so no request is sent.
         if (activeAttribute >= 0) {
            activeAttribute = -1;
            return true;
         }
         return HandleMove("MoveToParent");
      }

      public override bool MoveToPrevious() {
         throw new NotImplementedException();
      }

      public override bool HasAttributes { get { return (attributeData.Count > 0); } }
      public override bool HasChildren { get { return hasChildren; } }

      public override string GetAttribute(string localName, string namespaceURI) {
         // Only a null or empty namespace is accepted for attributes.
         if (namespaceURI != null && namespaceURI != "") {
            throw new NotImplementedException("Bei Attribute kein Namespace");
         }
         // The first entry starting with "name=" wins and the rest of it is returned; with no
         // match, the base implementation is used.
         for (int i = 0; i < attributeData.Count; i++) {
            if (attributeData[i].StartsWith(localName + "=")) {
               return attributeData[i].Substring(localName.Length + 1);
            }
         }
         return base.GetAttribute(localName, namespaceURI);
      }

      public override string InnerXml {
         get {
            // Each read is a round trip, and null is returned when the peer answers False.
            if (HandleMove("InnerXml")) return currentValue;
            return null;
         }
         set { throw new InvalidOperationException(); }
      }
      public override string OuterXml {
         get {
            if (HandleMove("OuterXml")) return currentValue;
            return null;
         }
         set { throw new InvalidOperationException(); }
      }

      public override string LookupNamespace(string prefix) {
         // Only prefixes registered from Root replies, plus those built into XmlNamespaceManager,
         // resolve.
         return namespaceManager.LookupNamespace(prefix);
      }
   }
}
