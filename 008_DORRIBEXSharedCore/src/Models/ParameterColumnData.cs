/*
 * Plain mutable record of a parameter column: local name, name, index and a setup flag.
 */
namespace DORRIBEX.Shared.Core.Models
{
    public class ParameterColumnData
    {
        public string LocalName;
        public string Name;
        public int Index;
        public bool IsSetup;
    }
}
