/*
 * Holds a set of named, typed descriptors for one concrete group type and moves their values to
 * and from XML. The first time a concrete type is initialized, reflection turns its declared
 * properties that carry DescriptorAttribute into prototype Descriptor<T> objects, which are cached
 * per type. Each instance then copies those prototypes bound to itself. Load fills values from
 * child elements and records problems through the ParsingProblemsBase methods instead of throwing,
 * and GetXml writes back only non-default values unless told otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;

namespace PRIROLOR.Platform.Data.Peltavel
{
    public abstract class DescriptorGroup:ParsingProblemsBase
    {
        internal abstract DescriptorGroup CreateEmpty();

        public abstract int Version { get; }
        public SequenceDescription Sequence { get; internal set; }
        public IReadOnlyDictionary<string, IDescriptor> Descriptors { get { return m_descriptors; } }
        /// <summary>
        /// Keyed by descriptor Name and filled only by Initialize. A group built with the
        /// parameterless constructor stays empty until CreateNew or Initialize runs.
        /// </summary>
        Dictionary<string, IDescriptor> m_descriptors = new Dictionary<string, IDescriptor>();
        protected DescriptorGroup(SequenceDescription sequence)
        {
            Sequence = sequence;
            Initialize();
        }
        public DescriptorGroup()
        {
        }

        public void SetValuesAsDefault()
        {
            foreach (var d in Descriptors.Values)
            {
                d.SetValueAsDefault();
            }
        }

        /// <summary>
        /// Builds a fresh instance of the same concrete type through CreateEmpty, binds it to
        /// sequence and fills its descriptors. Sequence is set before Initialize runs.
        /// </summary>
        public DescriptorGroup CreateNew(SequenceDescription sequence)
        {
            var newGroup = CreateEmpty();
            newGroup.Sequence = sequence;
            newGroup.Initialize();
            return newGroup;
        }

        #region Descriptors
        /// <summary>
        /// Shared by all instances: one prototype list per concrete runtime type, built once and
        /// then reused.
        /// </summary>
        static Dictionary<Type, List<IDescriptor>> m_prototypeDescriptors = new Dictionary<Type, List<IDescriptor>>();
        protected void Initialize()
        {
            List<IDescriptor> prototypeDescriptors;
            var thisType = GetType();
            if(m_prototypeDescriptors.ContainsKey(thisType))
                prototypeDescriptors = m_prototypeDescriptors[thisType];
            else
            {
                prototypeDescriptors = new List<IDescriptor>();
                // The prototypes are built against a separate empty instance. The parameterless
                // base constructors do not call Initialize, so this call does not recurse.
                var dummyObject = CreateEmpty();
                // DeclaredProperties lists only the properties declared on the runtime type
                // itself, so descriptor properties inherited from a base group are not picked up.
                var props = thisType.GetTypeInfo().DeclaredProperties;
                foreach (var propInfo in props)
                {
                    var attr = propInfo.CustomAttributes.Where(c => { return c.AttributeType == typeof(DescriptorAttribute); }).FirstOrDefault();
                    if (attr != null)
                    {
                        object defaultValue = null;
                        // The default value is the first named argument of the attribute, or null
                        // when it has none.
                        defaultValue = attr.NamedArguments.FirstOrDefault().TypedValue.Value;
                        var descriptorType = typeof(Descriptor<>);
                        var types = new Type[] { propInfo.PropertyType };
                        var generic = descriptorType.MakeGenericType(types);
                        // Creates Descriptor<PropertyType> by reflection, passing the dummy
                        // instance, the property and the default.
                        var descriptor = Activator.CreateInstance(generic, new object[] { dummyObject, propInfo, defaultValue }) as IDescriptor;
                        prototypeDescriptors.Add(descriptor);
                    }
                }
                m_prototypeDescriptors[thisType] = prototypeDescriptors;
            }
            foreach (var prototype in prototypeDescriptors)
            {
                // Each instance gets its own copies bound to this group. A later prototype with
                // the same Name replaces an earlier one.
                var descriptor = prototype.CopyTo(this);
                m_descriptors[prototype.Name] = descriptor;
            }
        }
        #endregion
        #region XML
        public virtual bool Load(XElement element)
        {
            if (element != null)
            {
                foreach (var descEleme in element.Elements())
                {
                    IDescriptor desc = null;
                    try
                    {
                        // Children are matched to descriptors by local name, so XML namespaces are
                        // ignored.
                        if (Descriptors.TryGetValue(descEleme.Name.LocalName, out desc))
                            desc.Xml = descEleme;
                        else
                            if (descEleme.Name.LocalName != "Name" || element.Name.LocalName != "General") 
                                AddParsingInformation(descEleme, descEleme.Name.LocalName, string.Format("Unexpected XML element: {0} with value: {1}",descEleme.Name,descEleme.Value), ParsingProblem.UnknownElement);
                    }
                    catch (OverflowException)
                    {
                        AddParsingInformation(descEleme, descEleme.Name.LocalName, "Got overflow exception on parsing value '" + descEleme.Value + "' of type " + desc.DataType.Name, ParsingProblem.IllegalValue);
                    }
                    catch (FormatException)
                    {
                        AddParsingInformation(descEleme, descEleme.Name.LocalName, "Could not parse value '" + descEleme.Value + "' of type " + desc.DataType.Name, ParsingProblem.IllegalValue);
                    }
                    catch(Exception ex)
                    {
                        // An ArgumentException on an enum descriptor is treated as an unknown enum
                        // name, and that descriptor falls back to its Default. All other failures
                        // are only recorded.
                        if (ex is ArgumentException && desc.DataType.IsEnum)
                        {
                            AddParsingInformation(descEleme, descEleme.Name.LocalName, "Unexpected enum value: " + descEleme.Value + " in enum type: " + desc.DataType.Name, ParsingProblem.IllegalValue);
                            desc.Value = desc.Default;
                        }
                        else
                            AddParsingInformation(descEleme, descEleme.Name.LocalName, "Exception: " + ex.GetType().Name + " Message: " + ex.Message + " when parsing type: " + desc.DataType.Name, ParsingProblem.ParsingError);
                    }
                }
                // Returns true even when problems were recorded. Only a null element yields false.
                return true;
            }
            return false;
        }

        public virtual XElement GetXml(string name, bool mustIncludeDefaults = false)
        {
            var element = new XElement(name);
            
            foreach(var desc in Descriptors.Values)
            {
                // Non-default values are always written. With mustIncludeDefaults, default values
                // are also written when their text is not null and the descriptor Version is 1.
                if (!desc.IsDefault || (mustIncludeDefaults && desc.ValueString != "null" && desc.Version==1))
                {
                    var ele = desc.Xml;
                    element.Add(ele);
                }
            }
            return element;
        }
        #endregion     

    }

    public class DescriptorGroup<T>:DescriptorGroup where T:DescriptorGroup,new()
    {
        /// <summary>
        /// Returns null when element is null, because Load then reports false.
        /// </summary>
        internal DescriptorGroup Create(SequenceDescription sequence,XElement element)
        {
            var group = new T().CreateNew(sequence);
            group.Sequence = sequence;
            // CreateNew sets Sequence and calls Initialize, so Descriptors is filled before Load.
            return group.Load(element) ? group : null;
        }

        public DescriptorGroup(SequenceDescription sequence) :base(sequence)
        {
        }
        public DescriptorGroup():base()
        {
        }

        public override int Version
        {

            get
            {
                var attribute = GetType().GetCustomAttribute<VersionAttribute>();

                // Read from VersionAttribute on the runtime type, defaulting to 1 when the
                // attribute is absent.
                return attribute?.Version ?? 1;
            }
        }

        internal override DescriptorGroup CreateEmpty()
        {
            return new T();
        }
    }
}
