/*
 * A menu entry keyed by a struct id, whose Counter setter notifies listeners of Counter and of the
 * derived ShowCounter, true only for positive counts.
 */
using System.ComponentModel;

namespace Pelnelio.Models
{
	public class MenuItem<TEnum> : INotifyPropertyChanged where TEnum : struct
	{
		private int _counter;

		public TEnum Id { get; set; }
		public string Title { get; set; }
		public string Icon { get; set; }
		public bool ShowCounter => Counter > 0;

		public int Counter
		{
			get => _counter;
			set
			{
				_counter = value;
				RaisedOnPropertyChanged("Counter");
				// ShowCounter has no setter, so this is its only change notification.
				RaisedOnPropertyChanged("ShowCounter");
			}
		}
		public event PropertyChangedEventHandler PropertyChanged;
		public void RaisedOnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}
	}
}
