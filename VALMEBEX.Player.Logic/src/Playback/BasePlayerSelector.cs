/*
 * Wraps whichever engine a subclass picks for each content item and presents it to callers as one
 * IContentPlayer. Initialize asks SelectPlayer for an engine and assigns it to CurrentPlayer,
 * whose setter unhooks the old engine's events and hooks the new one's. It then initializes the
 * engine and applies the stored volume. Commands and state reads pass through to the current
 * engine; with none chosen, commands do nothing and reads return false, zero or null. Engine
 * events are raised again from the selector, so listeners keep one subscription across engine
 * swaps.
 */
using System;
using System.ComponentModel;
using VALMEBEX.Player.PluginCommons;

namespace VALMEBEX.Player.Logic.Playback
{
	public abstract class BasePlayerSelector : IContentPlayer
	{
		/// <summary>
		/// Kept here as well as on the engine so the level carries over when Initialize swaps
		/// engines, and can be set before any engine exists.
		/// </summary>
		private double _volume;

		private IContentPlayer _currentPlayer;

		/// <summary>
		/// Only Initialize takes this lock; the pass-through members below do not.
		/// </summary>
		private object _thisLock;

		public bool IsInitialization
		{
			get
			{
				if (CurrentPlayer == null)
					return false;

				return CurrentPlayer.IsInitialization;
			}
		}

		public bool IsInitialized
		{
			get
			{
				if (CurrentPlayer == null)
					return false;

				return CurrentPlayer.IsInitialized;
			}
		}

		public bool IsPlayed
		{
			get
			{
				if (CurrentPlayer == null)
					return false;

				return CurrentPlayer.IsPlayed;
			}
		}

		public bool IsFinished
		{
			get
			{
				if (CurrentPlayer == null)
					return false;

				return CurrentPlayer.IsFinished;
			}
		}

		public bool IsBuffering
		{
			get
			{
				if (CurrentPlayer == null)
					return false;

				return CurrentPlayer.IsBuffering;
			}
		}

		public TimeSpan Position
		{
			get
			{
				if (CurrentPlayer == null)
					return TimeSpan.Zero;

				return CurrentPlayer.Position;
			}
		}

		public TimeSpan Duration
		{
			get
			{
				if (CurrentPlayer == null)
					return TimeSpan.Zero;

				return CurrentPlayer.Duration;
			}
		}

		public TimeSpan Downloaded
		{
			get
			{
				if (CurrentPlayer == null)
					return TimeSpan.Zero;

				return CurrentPlayer.Downloaded;
			}
		}

		public double Volume
		{
			get
			{
				return _volume;
			}
			set
			{
				// Equal values are skipped, so an engine echoing back the level it was just given
				// raises no second Volume notification.
				if (_volume == value)
					return;

				_volume = value;
				if (CurrentPlayer != null)
				{
					CurrentPlayer.Volume = _volume;
				}
				NotifyPropertyChanged("Volume");
			}
		}

		public IContentInfo CurrentContentInfo
		{
			get
			{
				if (CurrentPlayer == null)
					return null;

				return CurrentPlayer.CurrentContentInfo;
			}
		}

		public IContentPlayer CurrentPlayer
		{
			get
			{
				return _currentPlayer;
			}
			private set
			{
				if (_currentPlayer == value)
					return;

				// The outgoing engine is reset and unhooked so its later events no longer reach
				// this selector's listeners.
				if (_currentPlayer != null)
				{
					_currentPlayer.Reset();
					_currentPlayer.ErrorOccured -= OnCurrentPlayerError;
					_currentPlayer.PropertyChanged -= OnCurrentPlayerPropertyChanged;
					_currentPlayer.TrackStarted -= NotifyTrackStarted;
					_currentPlayer.BufferingStarted -= OnBufferingStarted;
				}

				_currentPlayer = value;

				if (_currentPlayer != null)
				{
					_currentPlayer.ErrorOccured += OnCurrentPlayerError;
					_currentPlayer.PropertyChanged += OnCurrentPlayerPropertyChanged;
					_currentPlayer.TrackStarted += NotifyTrackStarted;
					_currentPlayer.BufferingStarted += OnBufferingStarted;
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public event GenericEventHandler<Exception> ErrorOccured;

		public event Action TrackStarted;

		public event EventHandler<BufferingEventArgs> BufferingStarted;

		public BasePlayerSelector()
		{
			_thisLock = new object();
		}

		/// <summary>
		/// Returns the engine for the item; Initialize has already checked that the item and its
		/// ProviderId are non-null.
		/// </summary>
		protected abstract IContentPlayer SelectPlayer(IContentInfo contentInfo);

		public void Initialize(IContentInfo contentInfo)
		{
			lock (_thisLock)
			{
				if (contentInfo == null)
					throw new ArgumentNullException("contentInfo");
				if (contentInfo.ProviderId == null)
					throw new NullReferenceException("Content's ProviderId is unknown");

				// The engine is chosen before Reset, so a SelectPlayer that throws leaves the
				// current engine as it was.
				var contentPlayer = SelectPlayer(contentInfo);

				Reset();

				CurrentPlayer = contentPlayer;
				CurrentPlayer.Initialize(contentInfo);
				// Set after Initialize so the new engine starts at the selector's stored level.
				CurrentPlayer.Volume = _volume;
			}
		}

		public void Reset()
		{
			if (CurrentPlayer == null)
				return;

			CurrentPlayer.Reset();
		}

		public void Play()
		{
			if (CurrentPlayer == null)
				return;

			CurrentPlayer.Play();
		}

		public void Pause()
		{
			if (CurrentPlayer == null)
				return;

			CurrentPlayer.Pause();
		}

		public void Seek(TimeSpan position)
		{
			if (CurrentPlayer == null)
				return;

			CurrentPlayer.Seek(position);
		}

		public void Stop()
		{
			if (CurrentPlayer == null)
				return;

			CurrentPlayer.Stop();
		}

		protected virtual void OnBufferingStarted(object sender, BufferingEventArgs args)
		{
			var handler = BufferingStarted;
			if (handler != null)
				handler(sender, args);
		}

		private void OnCurrentPlayerPropertyChanged(object sender, PropertyChangedEventArgs args)
		{
			// A volume change on the engine goes through the Volume setter. Example: with 0.8
			// stored and the engine reporting 0.5, _volume becomes 0.5, the engine is set to 0.5
			// again and the selector raises its own Volume notification.
			if (args.PropertyName == "Volume")
			{
				Volume = CurrentPlayer.Volume;
			}
			else if (PropertyChanged != null)
			{
				PropertyChanged(this, args);
			}
		}

		private void OnCurrentPlayerError(Exception exception)
		{
			if (ErrorOccured != null)
			{
				ErrorOccured(exception);
			}
		}

		private void NotifyPropertyChanged(string name)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}

		protected virtual void NotifyTrackStarted()
		{
			var handler = TrackStarted;
			if (handler != null)
				handler();
		}
	}
}
