using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;
using EltaRen;
using WpfGui;

namespace ServerPlugins
{
    /// <summary>
    /// The element tree that a client walks node by node: every element handed out gets a node id
    /// ("1", "2", …) that later calls name it by; the same element keeps its id. Each answer has
    /// Status 0 (1 when no element answers a selector); an unknown id throws.
    /// </summary>
    public class Explorer
    {
        private ELMGuiWindow _gui;
        private Dictionary<string, RecordObject> _nodes = new Dictionary<string, RecordObject>();
        private int _lastId;

        public Explorer(ELMGuiWindow gui)
        {
            _gui = gui;
        }

        public string AddNode(RecordObject node)
        {
            foreach (var pair in _nodes)
            {
                if (pair.Value.Equals(node))
                    return pair.Key;
            }
            string id = (++_lastId).ToString();
            _nodes[id] = node;
            return id;
        }

        private RecordObject Node(string id)
        {
            if (id == null || !_nodes.TryGetValue(id, out RecordObject node))
                throw new ReportableException("explorer,NodeNotFound", ErrorCode.ITEM_NOT_FOUND);
            return node;
        }

        /// <summary>{NodeId, NodeName, NodeType} of each node, in the list's order.</summary>
        private JObject Nodes(List<RecordObject> nodes)
        {
            var list = new JArray();
            foreach (var node in nodes)
            {
                list.Add(new JObject
                {
                    ["NodeId"] = AddNode(node),
                    ["NodeName"] = node.NodeName,
                    ["NodeType"] = node.NodeType
                });
            }
            return new JObject { ["Status"] = 0, ["Nodes"] = list };
        }

        /// <summary>The node itself first, then its ancestors, nearest first.</summary>
        public JToken NodeGetAncestors(string nodeId)
        {
            return Nodes(Node(nodeId).Ancestors);
        }

        public JToken NodeGetChildren(string nodeId)
        {
            return Nodes(Node(nodeId).Children);
        }

        public JToken NodeGetAttributeMap(string nodeId)
        {
            return new JObject { ["Status"] = 0, ["Attributes"] = Node(nodeId).GetAttributeMap(true) };
        }

        /// <summary>
        /// The node's selector, relative to the anchor node when one is named; with a capSavePath
        /// the node's screenshot is saved there and its full path given as Ext.img_path.
        /// </summary>
        public JToken NodeGetSelector(string nodeId, string anchorId, string capSavePath)
        {
            var node = Node(nodeId);
            var ext = new JObject();
            if (!string.IsNullOrEmpty(capSavePath) && node.ScreenShot(capSavePath, node.NodeRegion))
            {
                ext["img_path"] = Path.GetFullPath(capSavePath);
            }
            return new JObject
            {
                ["Status"] = 0,
                ["Selector"] = string.IsNullOrEmpty(anchorId) ? node.Selector : node.GetSelectorWithAnchor(Node(anchorId)),
                ["Ext"] = ext
            };
        }

        public JToken NodeRebuildSelector(string nodeId, JObject jSelector)
        {
            var selector = Node(nodeId).RebuildSelector(jSelector);
            return new JObject { ["Status"] = selector == null ? 1 : 0, ["Selector"] = selector };
        }

        public JToken NodeValidateSelector(string nodeId, JObject jSelector)
        {
            return new JObject { ["Status"] = 0, ["Valid"] = Node(nodeId).Validate(jSelector) };
        }

        public JToken NodeFromSelector(JObject jSelector)
        {
            var node = RecordObject.FromSelector(jSelector);
            if (node == null)
                return new JObject { ["Status"] = 1 };
            return new JObject { ["Status"] = 0, ["NodeId"] = AddNode(node), ["NodeName"] = node.NodeName, ["NodeType"] = node.NodeType };
        }

        /// <summary>Frames the node on screen, or takes the frame away.</summary>
        public JToken NodeHighLight(string nodeId, bool bHighLight)
        {
            var node = Node(nodeId);
            if (bHighLight)
            {
                _gui.Info = node.NodeName;
                _gui.HightLight(node.NodeRegion, node.SelectedRegion);
            }
            else
            {
                _gui.Cancel();
            }
            return new JObject { ["Status"] = 0 };
        }
    }
}
