/*
 * Holds one tag's name and icon for binding. Only Image raises change notifications, and only when
 * a different instance is assigned, because the check compares references rather than values.
 */
using System;
using VALMEBEX.Player.Logic.Images;
using VALMEBEX.Player.UI.Contexts;

namespace VALMEBEX.Player.UI.ViewModels
{
	public class TagViewModel : UiSyncedViewModel
	{
		private IImage _image;

		public TagViewModel(IApplicationContext context, string name, IImage image)
			: base(context.GlobalContext.MainDispatcher)
		{
			if (context == null) throw new ArgumentNullException("context");
			Name = name;
			Image = image;
		}

		public string Name { get; set; }

		public IImage Image
		{
			get { return _image; }
			set
			{
				if (ReferenceEquals(_image, value)) return;
				_image = value;
				NotifyPropertyChanged("Image");
			}
		}
	}
}
