/*
 * Bundles what TextEditorViewModel.Prepare needs: the value to edit, its type, name and
 * description, an optional function mapping input text to feedback text, and whether the input
 * must start with a minus sign.
 */
using System;

namespace DORRIBEX.Shared.Core.ViewModels
{
	public class TextEditorViewModelParameter
	{
		public object OriginalValue { get; set; }
		public string Description { get; set; }
		public Type ValueType { get; set; }
		public string Name { get; set; }
		public Func<string, string> GetInputFeedback { get; set; }
		public bool AlwaysNegative { get; set; }

		public TextEditorViewModelParameter(object originalValue, Type valueType, string name, string description, Func<string, string> getInputFeedback = null, bool alwaysNegative = false)
		{
			GetInputFeedback = getInputFeedback;
			OriginalValue = originalValue;
			Description = description;
			ValueType = valueType;
			Name = name;
			AlwaysNegative = alwaysNegative;
		}
	}
}
