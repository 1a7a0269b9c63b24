/*
 * Builds the tag tab's list once, in the constructor. For each fixed tag name it loads an icon
 * resource, converts it with ImageTools and wraps the name and image in a TagViewModel. The list
 * keeps the order of the array.
 */
using System;
using System.Collections.ObjectModel;
using VALMEBEX.Player.Logic.Images;
using VALMEBEX.Player.UI.Contexts;
using VALMEBEX.Player.UI.Properties;
using VALMEBEX.Player.UI.ViewModels.Abstract;

namespace VALMEBEX.Player.UI.ViewModels
{
	public class TagsViewModel : UiSyncedViewModel, ITabViewModel
	{
		private IApplicationContext _applicationContext;

		/// <summary>
		/// Display names, from which the icon resource keys are derived, so changing an entry also
		/// needs a matching icon resource.
		/// </summary>
		private static readonly string[] TagNames =
{
			"angry", "autumn", "beautiful", "chillout", "christmas", "dreamy", "energetic", "epic", "happy", "night drive", "painting", "party", "psychedelic", "relax", "running", "sexy", "sleepy", "summer", "vintage", "workout"
		};

		public TagsViewModel(IApplicationContext context, string name) : base(context.GlobalContext.MainDispatcher)
		{
			if (context == null) throw new ArgumentNullException("context");
			_applicationContext = context;
			Name = name;
			TagViewModels = new ObservableCollection<TagViewModel>();
			foreach (var tagName in TagNames)
			{
				// Resource keys use underscores in place of spaces, so "night drive" is looked up
				// as night_drive.
				var resourceIconObject = Resources.ResourceManager.GetObject(tagName.Replace(' ', '_'));
				var image = ImageTools.Instance.CreateImageFromNative(resourceIconObject);
				TagViewModels.Add(new TagViewModel(_applicationContext, tagName, image));
			}
		}

		public ObservableCollection<TagViewModel> TagViewModels { get; private set; }

		public bool IsActive { get; set; }

		public string Name { get; set; }
	}
}
