/*
 * Carries the title, candidate strings, preselected string and description that
 * StringSelectorViewModel.Prepare reads.
 */
using System.Collections.Generic;

namespace DORRIBEX.Shared.Core.ViewModels
{
	public class StringSelectorViewModelPrepare
	{
		public string Title { get; set; }
		public IEnumerable<string> Strings { get; set; }
		public string SelectedString { get; set; }
		public string Description { get; set; }
	}
}
