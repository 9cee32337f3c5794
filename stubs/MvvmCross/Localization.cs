// Stand-in for the MvvmCross package, written from this repository's callers:
// the text provider contract and a language binder that looks texts up through it.
namespace MvvmCross.Localization
{
    public interface IMvxTextProvider
    {
        string GetText(string namespaceKey, string typeKey, string name);
        string GetText(string namespaceKey, string typeKey, string name, params object[] formatArgs);
        bool TryGetText(out string textValue, string namespaceKey, string typeKey, string name);
        bool TryGetText(out string textValue, string namespaceKey, string typeKey, string name, params object[] formatArgs);
    }

    public interface IMvxLanguageBinder
    {
        string GetText(string entryKey);
        string GetText(string entryKey, params object[] args);
    }

    /// <summary>Looks texts up under its namespace and type keys through the registered text provider.</summary>
    public class MvxLanguageBinder : IMvxLanguageBinder
    {
        private readonly string _namespaceName;
        private readonly string _typeName;

        public MvxLanguageBinder(string namespaceName = null, string typeName = null)
        {
            _namespaceName = namespaceName;
            _typeName = typeName;
        }

        private static IMvxTextProvider TextProvider
            => Mvx.IoCProvider.TryResolve<IMvxTextProvider>(out var provider) ? provider : null;

        public string GetText(string entryKey) => TextProvider?.GetText(_namespaceName, _typeName, entryKey);

        public string GetText(string entryKey, params object[] args) => TextProvider?.GetText(_namespaceName, _typeName, entryKey, args);
    }
}
