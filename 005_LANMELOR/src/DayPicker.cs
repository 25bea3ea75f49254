/*
 * Shows one month as a grid of whole weeks, Monday to Sunday, and keeps a two-way bound
 * SelectedDate in step with the day picked in the template's list box. Year and Month choose the
 * month shown, and BuildCalendarDays turns them into the CalendarDays list, padded with days of
 * the neighbouring months. That list is rebuilt when Year or Month change from outside, when the
 * previous/next buttons or the mouse wheel step the month, and when SelectedDate moves to another
 * month. The ignoreYearMonthChanges flag lets these paths change Year and Month together and
 * rebuild only once afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace LANMELOR
{
  public class DayPicker : Control
  {
    /// <summary>
    /// Taken from the template in OnApplyTemplate and null until then, which SelectedDateChanged
    /// checks before selecting.
    /// </summary>
    private ListBox dayListBox;
    /// <summary>
    /// While true, YearChanged and MonthChanged skip rebuilding, so Year and Month can be set in
    /// turn without building a grid from a half-updated pair.
    /// </summary>
    private bool ignoreYearMonthChanges;

    public static readonly DependencyProperty CalendarDaysProperty;
    public static readonly DependencyProperty DisplayedMonthProperty;
    public static readonly DependencyProperty SelectedDateProperty;
    public static readonly DependencyProperty YearProperty;
    public static readonly DependencyProperty MonthProperty;

    static DayPicker()
    {
      DayPicker.CalendarDaysProperty = DependencyProperty.Register(nameof (CalendarDays), typeof (IEnumerable<DayPicker.CalendarDay>), typeof (DayPicker));
      DayPicker.DisplayedMonthProperty = DependencyProperty.Register(nameof (DisplayedMonth), typeof (DateTime), typeof (DayPicker));
      // SelectedDate binds two-way by default, so a day picked in the list flows back to the bound
      // source.
      DayPicker.SelectedDateProperty = DependencyProperty.Register(nameof (SelectedDate), typeof (DateTime), typeof (DayPicker), (PropertyMetadata) new FrameworkPropertyMetadata((object) DateTime.Today, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, new PropertyChangedCallback(DayPicker.SelectedDateChanged)));
      // The Year and Month defaults are read once, when the type is initialised, not per instance.
      DayPicker.YearProperty = DependencyProperty.Register(nameof (Year), typeof (int), typeof (DayPicker), (PropertyMetadata) new System.Windows.PropertyMetadata((object) DateTime.Now.Year, new PropertyChangedCallback(DayPicker.YearChanged)));
      DayPicker.MonthProperty = DependencyProperty.Register(nameof (Month), typeof (int), typeof (DayPicker), (PropertyMetadata) new System.Windows.PropertyMetadata((object) DateTime.Now.Month, new PropertyChangedCallback(DayPicker.MonthChanged)));
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof (DayPicker), (PropertyMetadata) new FrameworkPropertyMetadata((object) typeof (DayPicker)));
    }

    public override void OnApplyTemplate()
    {
      base.OnApplyTemplate();
      // The template must supply PART_ListBox_Days as a ListBox and both month buttons as Buttons;
      // otherwise these lines throw NullReferenceException.
      this.dayListBox = this.GetTemplateChild("PART_ListBox_Days") as ListBox;
      this.dayListBox.SelectionChanged += new SelectionChangedEventHandler(this.DayListBox_SelectionChanged);
      this.dayListBox.PreviewMouseWheel += new MouseWheelEventHandler(this.DayListBox_PreviewMouseWheel);
      // CalendarDays stays null until this first build or a SelectedDate change runs
      // BuildCalendarDays.
      this.BuildCalendarDays();
      (this.GetTemplateChild("PART_ButtonNextMonth") as Button).Click += new RoutedEventHandler(this.NextMonthBtnClick);
      (this.GetTemplateChild("PART_ButtonPrevMonth") as Button).Click += new RoutedEventHandler(this.PrevMonthBtnClick);
    }

    private void PrevMonthBtnClick(object sender, RoutedEventArgs e)
    {
      // Month briefly reaches 0 below; without the flag MonthChanged would build with month 0 and
      // the DateTime constructor in BuildCalendarDays would throw. Example: January 2024 steps to
      // 0, then becomes December 2023, and a single rebuild follows.
      this.ignoreYearMonthChanges = true;
      --this.Month;
      if (this.Month == 0)
      {
        this.Month = 12;
        --this.Year;
      }
      this.ignoreYearMonthChanges = false;
      this.BuildCalendarDays();
    }

    private void NextMonthBtnClick(object sender, RoutedEventArgs e)
    {
      // Same pattern as the previous-month handler: December 2024 steps to 13, then wraps to
      // January 2025 before the single rebuild.
      this.ignoreYearMonthChanges = true;
      ++this.Month;
      if (this.Month == 13)
      {
        this.Month = 1;
        ++this.Year;
      }
      this.ignoreYearMonthChanges = false;
      this.BuildCalendarDays();
    }

    private void DayListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
      // Marking the wheel event handled keeps the list from scrolling; rolling down (negative
      // delta) shows the next month, rolling up the previous one, and a zero delta does nothing.
      e.Handled = true;
      if (e.Delta < 0)
      {
        this.NextMonthBtnClick((object) null, (RoutedEventArgs) null);
      }
      else
      {
        if (e.Delta <= 0)
          return;
        this.PrevMonthBtnClick((object) null, (RoutedEventArgs) null);
      }
    }

    public IEnumerable<DayPicker.CalendarDay> CalendarDays
    {
      get => (IEnumerable<DayPicker.CalendarDay>) this.GetValue(DayPicker.CalendarDaysProperty);
      set => this.SetValue(DayPicker.CalendarDaysProperty, (object) value);
    }

    public DateTime DisplayedMonth
    {
      get => (DateTime) this.GetValue(DayPicker.DisplayedMonthProperty);
      private set => this.SetValue(DayPicker.DisplayedMonthProperty, (object) value);
    }

    public DateTime SelectedDate
    {
      get => (DateTime) this.GetValue(DayPicker.SelectedDateProperty);
      set => this.SetValue(DayPicker.SelectedDateProperty, (object) value);
    }

    private static void SelectedDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      DayPicker dp = (DayPicker) d;
      DateTime date = (DateTime) e.NewValue;
      // A date in another month first moves Year and Month together under the flag and rebuilds,
      // so the matching day is in CalendarDays before the lookup.
      if (date.Month != dp.Month || date.Year != dp.Year)
      {
        dp.ignoreYearMonthChanges = true;
        dp.Year = date.Year;
        dp.Month = date.Month;
        dp.ignoreYearMonthChanges = false;
        dp.BuildCalendarDays();
      }
      // Before the template is applied there is no list to select in.
      if (dp.dayListBox == null)
        return;
      // Padding days carry their own month, so only a day of the displayed month can match.
      DayPicker.CalendarDay item = dp.CalendarDays.FirstOrDefault<DayPicker.CalendarDay>((Func<DayPicker.CalendarDay, bool>) (cd => cd.Year == date.Year && cd.Month == date.Month && cd.Day == date.Day));
      // The selection is queued on the dispatcher rather than set at once; setting it raises
      // SelectionChanged, which writes the same date back and so triggers no further change.
      Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, (Delegate) new Action(() => dp.dayListBox.SelectedItem = (object) item));
    }

    private void DayListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // A cleared selection is ignored, so SelectedDate keeps its last value.
      if (this.dayListBox.SelectedItem == null)
        return;
      DayPicker.CalendarDay selectedItem = (DayPicker.CalendarDay) this.dayListBox.SelectedItem;
      e.Handled = true;
      // Picking a padding day moves SelectedDate into the neighbouring month, and
      // SelectedDateChanged then switches the grid; picking June 1 in the May 2024 grid shows June
      // 2024 with June 1 selected.
      this.SelectedDate = new DateTime(selectedItem.Year, selectedItem.Month, selectedItem.Day);
    }

    public int Year
    {
      get => (int) this.GetValue(DayPicker.YearProperty);
      set => this.SetValue(DayPicker.YearProperty, (object) value);
    }

    /// <summary>
    /// Rebuilds only for changes made from outside; changes made under the flag are left to the
    /// caller's own rebuild.
    /// </summary>
    private static void YearChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      DayPicker dp = (DayPicker) d;
      if (dp.ignoreYearMonthChanges)
        return;
      dp.BuildCalendarDays();
    }

    public int Month
    {
      get => (int) this.GetValue(DayPicker.MonthProperty);
      set => this.SetValue(DayPicker.MonthProperty, (object) value);
    }

    private static void MonthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      DayPicker dp = (DayPicker) d;
      if (dp.ignoreYearMonthChanges)
        return;
      dp.BuildCalendarDays();
    }

    /// <summary>
    /// Gregorian rule: 2024 and 2000 are leap years, 1900 is not, because centuries must also
    /// divide by 400.
    /// </summary>
    private static bool IsLeapYear(int year)
    {
      if (year % 4 != 0)
        return false;
      return year % 100 != 0 || year % 400 == 0;
    }

    private int GetDaysInMonth(int year, int month)
    {
      switch (month)
      {
        case 1:
        case 3:
        case 5:
        case 7:
        case 8:
        case 10:
        case 12:
          return 31;
        case 2:
          return DayPicker.IsLeapYear(year) ? 29 : 28;
        case 4:
        case 6:
        case 9:
        case 11:
          return 30;
        default:
          throw new ArgumentOutOfRangeException(nameof (month));
      }
    }

    /// <summary>
    /// Returns 1 for Monday through 7 for Sunday. Example: 1 January 2024 gives (24 + 6 - 40 + 1 +
    /// 5 + 0 - 2) % 7 = -6, lifted to 1, a Monday; 7 January gives 0, returned as 7.
    /// </summary>
    private int GetDayOfWeek(int year, int month, int day)
    {
      int num1 = year % 100;
      int num2 = num1 / 4;
      int num3 = (year - num1) / 100;
      int num4 = num3 / 4;
      int num5;
      switch (month)
      {
        case 1:
          num5 = 0;
          break;
        case 2:
          num5 = 3;
          break;
        case 3:
          num5 = 2;
          break;
        case 4:
          num5 = 5;
          break;
        case 5:
          num5 = 0;
          break;
        case 6:
          num5 = 3;
          break;
        case 7:
          num5 = 5;
          break;
        case 8:
          num5 = 1;
          break;
        case 9:
          num5 = 4;
          break;
        case 10:
          num5 = 6;
          break;
        case 11:
          num5 = 2;
          break;
        case 12:
          num5 = 4;
          break;
        default:
          throw new ArgumentOutOfRangeException(nameof (month));
      }
      int num6 = num5;
      int num7 = month <= 2 ? (DayPicker.IsLeapYear(year) ? 2 : 1) : 0;
      int num8 = (num1 + num2 - 2 * num3 + day + num4 + num6 - num7) % 7;
      // The C# remainder keeps the sign of the dividend, so a negative sum is brought into 0..6
      // before 0 becomes 7.
      if (num8 < 0)
        num8 += 7;
      return num8 == 0 ? 7 : num8;
    }

    private void BuildCalendarDays()
    {
      int year = this.Year;
      int month = this.Month;
      this.DisplayedMonth = new DateTime(year, month, 1);
      List<DayPicker.CalendarDay> calendarDayList = new List<DayPicker.CalendarDay>();
      int dayOfWeek = this.GetDayOfWeek(year, month, 1);
      // Leading padding: May 2024 starts on Wednesday (3), so April 30 then April 29 are inserted
      // at the front, leaving the list in date order.
      if (dayOfWeek > 1)
      {
        // January borrows from December of the previous year.
        int year1 = month == 1 ? year - 1 : year;
        int month1 = month == 1 ? 12 : month - 1;
        int daysInMonth = this.GetDaysInMonth(year1, month1);
        while (dayOfWeek > 1)
        {
          DayPicker.CalendarDay calendarDay = new DayPicker.CalendarDay(year1, month1, daysInMonth, 0);
          calendarDay.IsActiveMonth = false;
          calendarDayList.Insert(0, calendarDay);
          --dayOfWeek;
          --daysInMonth;
        }
      }
      int daysInMonth1 = this.GetDaysInMonth(year, month);
      for (int day = 1; day <= daysInMonth1; ++day)
      {
        DayPicker.CalendarDay calendarDay = new DayPicker.CalendarDay(year, month, day, 0)
        {
          IsActiveMonth = true
        };
        calendarDayList.Add(calendarDay);
      }
      int dayOfWeek1 = this.GetDayOfWeek(year, month, daysInMonth1);
      // Trailing padding fills the last week up to Sunday: May 2024 ends on Friday (5), so June 1
      // and 2 follow, giving 35 days. A month ending on Sunday still gets seven days of the next
      // month.
      int num = dayOfWeek1 == 7 ? 7 : 7 - dayOfWeek1;
      int month2 = month == 12 ? 1 : month + 1;
      int year2 = month == 12 ? year + 1 : year;
      for (int day = 1; day <= num; ++day)
      {
        DayPicker.CalendarDay calendarDay = new DayPicker.CalendarDay(year2, month2, day, 0)
        {
          IsActiveMonth = false
        };
        calendarDayList.Add(calendarDay);
      }
      // The list starts on a Monday and holds whole weeks, so weekdays are set by position,
      // cycling 1 to 7, replacing the 0 passed to the constructors.
      int num1 = 1;
      for (int index = 0; index < calendarDayList.Count; ++index)
      {
        calendarDayList[index].DayOfWeek = num1;
        ++num1;
        if (num1 > 7)
          num1 = 1;
      }
      // Indices 6, 13, 20 and 27 are the Sundays of the first four weeks, which every grid has
      // since each month has at least 28 days.
      calendarDayList[6].IsHoliday = true;
      calendarDayList[13].IsHoliday = true;
      calendarDayList[20].IsHoliday = true;
      calendarDayList[27].IsHoliday = true;
      // The fifth week's Sunday, index 34, is flagged only when it lies in the displayed month.
      if (calendarDayList.Count >= 33 && calendarDayList[34].IsActiveMonth)
        calendarDayList[34].IsHoliday = true;
      // A new list is assigned each time, so bindings see the whole grid replaced rather than
      // edited.
      this.CalendarDays = (IEnumerable<DayPicker.CalendarDay>) calendarDayList;
    }

    /// <summary>
    /// One cell of the grid; only IsMarked raises PropertyChanged, so other properties changed
    /// after binding do not reach the UI.
    /// </summary>
    public class CalendarDay : INotifyPropertyChanged
    {
      private bool isMarked = false;

      public event PropertyChangedEventHandler PropertyChanged;

      /// <summary>
      /// Builds the tooltip with German month names; 2024, 5, 1 gives "1. Mai 2024".
      /// </summary>
      private static string GetDateAsString(int year, int month, int day)
      {
        string str1 = day.ToString() + ". ";
        string str2;
        switch (month)
        {
          case 1:
            str2 = "Januar";
            break;
          case 2:
            str2 = "Februar";
            break;
          case 3:
            str2 = "März";
            break;
          case 4:
            str2 = "April";
            break;
          case 5:
            str2 = "Mai";
            break;
          case 6:
            str2 = "Juni";
            break;
          case 7:
            str2 = "Juli";
            break;
          case 8:
            str2 = "August";
            break;
          case 9:
            str2 = "September";
            break;
          case 10:
            str2 = "Oktober";
            break;
          case 11:
            str2 = "November";
            break;
          case 12:
            str2 = "Dezember";
            break;
          default:
            throw new ArgumentOutOfRangeException(nameof (month));
        }
        return str1 + str2 + " " + ((object) year).ToString();
      }

      public bool IstLeer { get; set; }

      public int Day { get; set; }

      public int DayOfWeek { get; set; }

      public int Month { get; set; }

      public int Year { get; set; }

      public bool IsActiveMonth { get; set; }

      public bool IsHoliday { get; set; }

      public string ToolTip { get; set; }

      public bool IsMarked
      {
        get => this.isMarked;
        set
        {
          // Setting the current value raises no event.
          if (value == this.isMarked)
            return;
          this.isMarked = value;
          this.OnPropertyChanged(nameof (IsMarked));
        }
      }

      public CalendarDay()
      {
      }

      /// <summary>
      /// BuildCalendarDays passes 0 for dayOfWeek and sets the real weekday afterwards.
      /// </summary>
      public CalendarDay(int year, int month, int day, int dayOfWeek)
      {
        this.Day = day;
        this.Month = month;
        this.Year = year;
        this.DayOfWeek = dayOfWeek;
        this.ToolTip = DayPicker.CalendarDay.GetDateAsString(year, month, day);
      }

      public CalendarDay(DateTime date)
      {
        this.Day = date.Day;
        this.Month = date.Month;
        this.Year = date.Year;
        // DateTime numbers Sunday 0; it becomes 7 to match GetDayOfWeek's Monday 1 to Sunday 7.
        // This tooltip follows the current culture's names, unlike the German one above.
        this.DayOfWeek = (int) date.DayOfWeek == 0 ? 7 : (int) date.DayOfWeek;
        this.ToolTip = date.ToString("dddd, dd. MMMM yyyy");
      }

      private void OnPropertyChanged([CallerMemberName] string name = null)
      {
        PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
        if (propertyChanged == null)
          return;
        propertyChanged((object) this, new PropertyChangedEventArgs(name));
      }
    }
  }
}
