/*
 * Lets the user pick a start and end date and time on a modal page and hands the pair to an async
 * callback from the caller, closing the page only when that callback returns true. Users whose
 * IsDoctor() is false get a fixed thirty-minute slot: the end pickers are disabled, and each start
 * change is snapped to the hour or half hour with the end placed thirty minutes later. For doctors
 * both ends stay editable, and leaving either time picker rounds its minutes to :00 or :30 through
 * HandleTimeMinutes. Save rejects a start in the past or a start not before the end, reshapes the
 * pickers and returns early. A focus flag limits the start picker's property-changed snapping to
 * changes made after that picker gains focus.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Pelnelio.Languages;

namespace Pelnelio.Views.Components
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DateRangePicker : ContentPage
    {
        /// <summary>
        /// Receives the chosen start and end; a true result closes the page, and false leaves it
        /// open for another try.
        /// </summary>
        Func<DateTime, DateTime, Task<bool>> _callback;
        public DateRangePicker(Func<DateTime, DateTime, Task<bool>> callback, DateTime startDate)
        {
            InitializeComponent();
            _callback = callback;
            StartDatePicker.Date = startDate.Date;

            // Non-doctors get a thirty-minute slot at the next half-hour boundary. For example,
            // 14:10 gives 14:30 to 15:00, 14:30 stays 14:30 to 15:00, and 14:45 gives 15:00 to
            // 15:30.
            if(!App.AuthenticatedUser.User.IsDoctor())
            {
                // Disable end date input
                EndDateHourPicker.IsEnabled = EndDatePicker.IsEnabled = false;

                if (startDate.Minute <= 30)
                {
                    StartDateHourPicker.Time = new TimeSpan(startDate.Hour, 30, 0);
                    // Hour 23 has no next hour on the same date, so the end becomes 00:00 on the
                    // following date.
                    if (startDate.Hour == 23)
                    {
                        EndDatePicker.Date = startDate.Date.AddDays(1);
                        EndDateHourPicker.Time = new TimeSpan(0, 0, 0);
                    }
                    else
                    {
                        EndDateHourPicker.Time = new TimeSpan(startDate.Hour + 1, 00, 0);
                    }
                }
                else
                {
                    // From 23:31 onward the slot moves wholly to the next date, running from 00:00
                    // to 00:30.
                    if (startDate.Hour == 23)
                    {
                        StartDatePicker.Date = StartDatePicker.Date.AddDays(1);
                        EndDatePicker.Date = StartDatePicker.Date;
                        StartDateHourPicker.Time = new TimeSpan(0, 0, 0);
                        EndDateHourPicker.Time = new TimeSpan(0, 30, 0);
                    }
                    else
                    {
                        StartDateHourPicker.Time = new TimeSpan(startDate.Hour + 1, 0, 0);
                        EndDateHourPicker.Time = new TimeSpan(startDate.Hour + 1, 30, 0);
                    }
                }
                
            }
            else
            {
                // The start is startDate with its own time of day; the hour pickers are set below.
                DateTime DateNow = DateTime.Now;
                TimeSpan startTime = startDate.TimeOfDay;
                DateTime startDateTime = startDate.Date.Add(startTime);

                // A start already in the past is replaced by a slot built from the current time,
                // using the same rounding as the non-doctor branch.
                if (startDateTime < DateNow)
                {
                    StartDatePicker.Date = DateNow.Date;
                    EndDatePicker.Date = DateNow.Date;

                    // it will ensure that the starting and end date time won't be a half of certain hour
                    if (DateNow.Minute <= 30)
                    {
                        StartDateHourPicker.Time = new TimeSpan(DateNow.Hour, 30, 0);
                        if (DateNow.Hour == 23)
                        {
                            EndDatePicker.Date = DateNow.Date.AddDays(1);
                            EndDateHourPicker.Time = new TimeSpan(0, 0, 0);
                        }
                        else
                        {
                            EndDateHourPicker.Time = new TimeSpan(DateNow.Hour + 1, 00, 0);
                        }
                    }
                    else
                    {
                        if(DateNow.Hour == 23)
                        {
                            StartDatePicker.Date = DateNow.Date.AddDays(1);
                            EndDatePicker.Date = StartDatePicker.Date;
                            StartDateHourPicker.Time = new TimeSpan(0, 0, 0);
                            EndDateHourPicker.Time = new TimeSpan(0, 30, 0);
                        }
                        else
                        {
                            StartDateHourPicker.Time = new TimeSpan(DateNow.Hour + 1, 0, 0);
                            EndDateHourPicker.Time = new TimeSpan(DateNow.Hour + 1, 30, 0);
                        }
                    }
                    
                }
                else
                {
                    // A future start keeps its date, but the slot begins at the top of its hour.
                    // For example, 16:40 gives 16:00 to 16:30.
                    StartDateHourPicker.Time = new TimeSpan(startDate.Hour, 0, 0);
                    EndDateHourPicker.Time = new TimeSpan(startDate.Hour, 30, 0);
                    EndDatePicker.Date = startDate.Date;
                }

                // Only doctors can type arbitrary minutes into both pickers, so only they need
                // rounding when a picker loses focus.
                EndDateHourPicker.Unfocused += EndDateHourPicker_Unfocused;
                StartDateHourPicker.Unfocused += StartDateHourPicker_Unfocused;
            }
        }

        private void StartDateHourPicker_Unfocused(object sender, FocusEventArgs e)
        {
            HandleTimeMinutes(StartDateHourPicker);
        }

        /// <summary>
        /// Leaves :00 and :30 untouched and rounds any other minute to the nearest of :00, :30 or
        /// the next :00. Minutes 15 to 44 become :30, so 10:20 gives 10:30. Minutes 0 to 14 drop to
        /// the same hour, so 10:07 gives 10:00. Minutes 45 to 59 move to the next hour, so 10:50
        /// gives 11:00.
        /// </summary>
        private void HandleTimeMinutes(TimePicker timePicker)
        {
            var timePickerMinutes = timePicker.Time.Minutes;
            if (timePickerMinutes != 30 && timePickerMinutes != 0)
                if (timePickerMinutes >= 15 && timePickerMinutes < 45)
                {
                    timePicker.Time = new TimeSpan(timePicker.Time.Hours, 30, 0);
                }
                else
                {
                    var hours = timePickerMinutes > 30 ? timePicker.Time.Hours + 1 : timePicker.Time.Hours;
                    // From 23:45 the next hour is midnight of the next day.
                    if (hours == 24)
                    {
                        // The date picker paired with the rounded time picker is advanced, so
                        // 23:50 on the end picker becomes 00:00 on the next end date.
                        var datePicker = timePicker == StartDateHourPicker ? StartDatePicker : EndDatePicker;
                        datePicker.Date = datePicker.Date.AddDays(1);
                        hours = 0;
                    }
                    timePicker.Time = new TimeSpan(
                        hours,
                        0,
                        0);
                }
        }

        private void EndDateHourPicker_Unfocused(object sender, FocusEventArgs e)
        {
            HandleTimeMinutes(EndDateHourPicker);
        }

        /// <summary>
        /// Builds full start and end values from the separate date and time pickers. It validates
        /// them in order: first the start is checked against the current time, then the start is
        /// checked against the end. Only when both checks pass is the callback awaited.
        /// </summary>
        private async void SaveToolbarItem_Clicked(object sender, EventArgs e)
        {
            DateTime DateNow = DateTime.Now;
            DateTime startDate = StartDatePicker.Date;
            TimeSpan startTime = StartDateHourPicker.Time;
            DateTime startDateTime = startDate.Date.Add(startTime);

            DateTime endDate = EndDatePicker.Date;
            TimeSpan endTime = EndDateHourPicker.Time;
            DateTime endDateTime = endDate.Date.Add(endTime);
           

            // A past start resets both dates to today. Only non-doctors also get new times; a
            // doctor's times are left for them to correct.
            if (startDateTime < DateNow)
            {
                await DisplayAlert(ResValues.ErrorLabel, ResValues.Error_LowerDate, ResValues.ConfirmOK);
                StartDatePicker.Date = DateNow.Date;
                EndDatePicker.Date = DateNow.Date;

                if (!App.AuthenticatedUser.User.IsDoctor())
                {
                    // it will ensure that the starting and end date time won't be a half of certain hour
                    if (DateNow.Minute <= 30)
                    {
                        StartDateHourPicker.Time = new TimeSpan(DateNow.Hour, 30, 0);
                        if (DateNow.Hour == 23)
                        {
                            EndDatePicker.Date = DateNow.Date.AddDays(1);
                            EndDateHourPicker.Time = new TimeSpan(0, 0, 0);
                        }
                        else
                        {
                            EndDateHourPicker.Time = new TimeSpan(DateNow.Hour + 1, 00, 0);
                        }

                    }
                    else
                    {
                        if(DateNow.Hour == 23)
                        {
                            StartDatePicker.Date = DateNow.Date.AddDays(1);
                            EndDatePicker.Date = StartDatePicker.Date;
                            StartDateHourPicker.Time = new TimeSpan(0, 0, 0);
                            EndDateHourPicker.Time = new TimeSpan(0, 30, 0);
                        }
                        else
                        {
                            StartDateHourPicker.Time = new TimeSpan(DateNow.Hour + 1, 0, 0);
                            EndDateHourPicker.Time = new TimeSpan(DateNow.Hour + 1, 30, 0);
                        }
                    }

                }
                return;
            }

            // Equal times are rejected as well, so a zero-length range never reaches the callback.
            if (startDateTime >= endDateTime)
            {
                await DisplayAlert(ResValues.ErrorLabel, ResValues.Error_StartDateMustBeGreaterThanEndDate, ResValues.ConfirmOK);
                
                // For non-doctors the end is rebuilt from the start. A start minute under 30 gives
                // the hour's first half, so 13:00 gives 13:00 to 13:30. Otherwise the end is the
                // next full hour, so 13:30 gives 13:30 to 14:00, or 00:00 on the next date when
                // the start is in hour 23.
                if (!App.AuthenticatedUser.User.IsDoctor())
                {
                    if(startDateTime.Minute < 30)
                    {
                        StartDateHourPicker.Time = new TimeSpan(startDateTime.Hour, 0, 0);
                        EndDateHourPicker.Time = new TimeSpan(startDateTime.Hour, 30, 0);
                    }
                    else
                    {
                        if(startDateTime.Hour == 23)
                        {
                            EndDatePicker.Date = StartDatePicker.Date.AddDays(1);
                            EndDateHourPicker.Time = new TimeSpan(0, 0, 0);
                        }
                        else
                        {
                            EndDateHourPicker.Time = new TimeSpan(startDateTime.Hour + 1, 0, 0);
                        }
                    }
                }
                return;
            }

            // If the callback returns false the page stays open and the pickers keep their values.
            var success = await _callback(startDateTime, endDateTime);
                
            if(success) {
                await Navigation.PopModalAsync();
            }
        }

        /// <summary>
        /// True only after the start time picker gains focus and before it loses focus or one
        /// adjustment completes. This keeps the Time assignments made by the constructor and by
        /// Save from running the snapping handler.
        /// </summary>
        private bool StartDateHourPicker_Selected = false;

        /// <summary>
        /// Reacts only to changes of the Time property, only while the focus flag is set, and only
        /// for non-doctors. Those are the users whose end follows the start.
        /// </summary>
        private void StartDateHourPicker_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == TimePicker.TimeProperty.PropertyName)
            {
                if (StartDateHourPicker_Selected)
                {

                    if (!App.AuthenticatedUser.User.IsDoctor())
                    {


                        DateTime DateNow = DateTime.Now;
                        DateTime startDate = StartDatePicker.Date;
                        TimeSpan startTime = StartDateHourPicker.Time;
                        DateTime startDateTime = startDate.Date.Add(startTime);

                        DateTime endDate = EndDatePicker.Date;
                        TimeSpan endTime = EndDateHourPicker.Time;
                        DateTime endDateTime = endDate.Date.Add(endTime);
                        // A start moved into the past is replaced by the next slot after now, as
                        // at construction.
                        if (startDateTime < DateNow)
                        {
                            StartDatePicker.Date = DateNow.Date;
                            EndDatePicker.Date = DateNow.Date;
                            // it will ensure that the starting and end date time won't be a half of certain hour
                            if (DateNow.Minute <= 30)
                            {
                                StartDateHourPicker.Time = new TimeSpan(DateNow.Hour, 30, 0);
                                if (DateNow.Hour == 23)
                                {
                                    EndDatePicker.Date = DateNow.Date.AddDays(1);
                                    EndDateHourPicker.Time = new TimeSpan(0, 0, 0);
                                }
                                else
                                {
                                    EndDateHourPicker.Time = new TimeSpan(DateNow.Hour + 1, 00, 0);
                                }
                            }
                            else
                            {
                                if (DateNow.Hour == 23)
                                {
                                    // StartDatePicker was set to today just above, so this
                                    // advances it to tomorrow.
                                    StartDatePicker.Date = StartDatePicker.Date.AddDays(1);
                                    EndDatePicker.Date = StartDatePicker.Date;
                                    StartDateHourPicker.Time = new TimeSpan(0, 0, 0);
                                    EndDateHourPicker.Time = new TimeSpan(0, 30, 0);
                                }
                                else
                                {
                                    StartDateHourPicker.Time = new TimeSpan(DateNow.Hour + 1, 0, 0);
                                    EndDateHourPicker.Time = new TimeSpan(DateNow.Hour + 1, 30, 0);
                                }
                            }

                            // Clearing the flag means later Time changes are ignored until the
                            // picker is focused again.
                            StartDateHourPicker_Selected = false;
                        }
                        else
                        {
                            // A future start is snapped down to its half hour, with the end thirty
                            // minutes later. For example, 16:20 gives 16:00 to 16:30 and 16:40
                            // gives 16:30 to 17:00.
                            if (startDateTime.Minute < 30)
                            {
                                StartDateHourPicker.Time = new TimeSpan(startDateTime.Hour, 0, 0);
                                EndDateHourPicker.Time = new TimeSpan(startDateTime.Hour, 30, 0);
                            }
                            else
                            {
                                // From 23:30 the end crosses midnight, so the end date moves
                                // forward a day and the end time becomes 00:00.
                                if (startDateTime.Hour == 23)
                                {
                                    EndDatePicker.Date = startDateTime.Date.AddDays(1);
                                    StartDateHourPicker.Time = new TimeSpan(startDateTime.Hour, 30, 0);
                                    EndDateHourPicker.Time = new TimeSpan(0, 0, 0);
                                }
                                else
                                {
                                    StartDateHourPicker.Time = new TimeSpan(startDateTime.Hour, 30, 0);
                                    EndDateHourPicker.Time = new TimeSpan(startDateTime.Hour + 1, 0, 0);
                                }
                            }
                            StartDateHourPicker_Selected = false;

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Arms the property-changed handler so a time the user picks is snapped into a slot.
        /// </summary>
        private void StartDateHourPicker_Focused(object sender, FocusEventArgs e)
        {
            StartDateHourPicker_Selected = true;
        }

        /// <summary>
        /// Disarms the handler once the start picker loses focus, so no later programmatic change
        /// is snapped.
        /// </summary>
        private void StartDateHourPicker_Unfocused_1(object sender, FocusEventArgs e)
        {
            StartDateHourPicker_Selected = false;
        }
    }
}
