/*
 * Pairs Name with LocalName; the constructor takes LocalName first, then Name.
 */
namespace DORRIBEX.Shared.WPF.Models
{
    public class SpectralNameItem
    {
        public string LocalName { get; set; }
        public string Name { get; set; }

        public SpectralNameItem(string localName, string name)
        {
            Name = name;
            LocalName = localName;
        }
    }
}
