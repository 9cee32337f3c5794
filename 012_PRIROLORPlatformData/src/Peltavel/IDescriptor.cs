/*
 * Declares a named, typed setting that can be read as an object, a string or XML, reset to its
 * default, versioned, and copied into a DescriptorGroup.
 */
using System;
using System.Xml.Linq;

namespace PRIROLOR.Platform.Data.Peltavel
{
	public interface IDescriptor
	{
		string Name { get; }
		Type DataType { get; }
		object Value { get; set; }
		string ValueString { get; set; }
		XElement Xml { get; set; }
		object Default { get; }
		DescriptorGroup DescriptorGroup { get; set; }
		int Version { get; }
		bool IsDefault { get; }
		void SetToDefault();
		void SetValueAsDefault();
		IDescriptor CopyTo(DescriptorGroup descriptorGroup);
	}
}
