// Stand-in for the extensible save format: a plug-in's block of data, kept in a card or an outfit
// under the plug-in's id (see ChaFile and ChaFileCoordinate). Not the save-format library itself.
using System.Collections.Generic;

namespace ExtensibleSaveFormat
{
    public class PluginData
    {
        public int version;
        public Dictionary<string, object> data = new Dictionary<string, object>();
    }
}
