/*
 * Tests timer scheduling against work calendars, and the translation of state and command names.
 * xUnit builds a new instance per test, and InitializeAsync gives each one a fresh runtime with
 * four calendars laid out around today. Expected timer times can therefore be written as offsets
 * from today's midnight. Timer times are read back from the stored timers of a new instance, and
 * translations are requested with explicit cultures. The program's translation provider is
 * consulted ahead of the scheme's Localization section.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using RenvoVio.Workflow.Core.Builder;
using RenvoVio.Workflow.Core.Model;
using RenvoVio.Workflow.Core.Parser;
using RenvoVio.Workflow.Core.Runtime;
using RenvoVio.Workflow.Core.Runtime.Calendars;
using Xunit;
using Calendar = RenvoVio.Workflow.Core.Runtime.Calendars.Calendar;

namespace RenvoVio.Workflow.PostgreSQL.Tests;

/// <summary>
/// Work calendars for timers and localisation of state and command names, through the runtime on
/// the PostgreSQL provider. The runtime clock cannot be fixed, so the calendars are built around
/// today: today is a holiday, which makes every working-time count start at a known moment.
/// </summary>
public class CalendarsAndLocalizationTests : IClassFixture<PostgresFixture>, IAsyncLifetime
{
    private const string Code = "Leave";

    /// <summary>
    /// Both timers start with the instance in Draft. Remind waits one working day and Escalate two
    /// working hours of the process's calendar, which is Office unless another is named at
    /// creation. Submit has German and default translations, Review only German, and Approve none
    /// in the scheme.
    /// </summary>
    private const string Scheme = """
        <Process Name="Leave" CalendarName="Office">
          <Commands><Command Name="Submit" /><Command Name="Approve" /></Commands>
          <Timers>
            <Timer Name="Remind" Type="Interval" Value="1wd" />
            <Timer Name="Escalate" Type="Interval" Value="2wh" />
          </Timers>
          <Activities>
            <Activity Name="Draft" State="Draft" IsInitial="true" IsForSetState="true" />
            <Activity Name="Review" State="Review" IsForSetState="true" />
            <Activity Name="Done" State="Done" IsFinal="true" IsForSetState="true" />
          </Activities>
          <Transitions>
            <Transition Name="Submit" From="Draft" To="Review" Classifier="Direct"><Triggers><Trigger Type="Command" NameRef="Submit" /></Triggers><Conditions><Condition Type="Always" /></Conditions></Transition>
            <Transition Name="Remind" From="Draft" To="Done" Classifier="Direct"><Triggers><Trigger Type="Timer" NameRef="Remind" /></Triggers><Conditions><Condition Type="Always" /></Conditions></Transition>
            <Transition Name="Escalate" From="Draft" To="Review" Classifier="Direct"><Triggers><Trigger Type="Timer" NameRef="Escalate" /></Triggers><Conditions><Condition Type="Always" /></Conditions></Transition>
            <Transition Name="Approve" From="Review" To="Done" Classifier="Direct"><Triggers><Trigger Type="Command" NameRef="Approve" /></Triggers><Conditions><Condition Type="Always" /></Conditions></Transition>
          </Transitions>
          <Localization>
            <Localize Type="State" IsDefault="False" Culture="de-DE" ObjectName="Draft" Value="Entwurf" />
            <Localize Type="State" IsDefault="False" Culture="de-DE" ObjectName="Review" Value="Begutachtung" />
            <Localize Type="Command" IsDefault="False" Culture="de-DE" ObjectName="Submit" Value="Einreichen" />
            <Localize Type="Command" IsDefault="True" Culture="en-US" ObjectName="Submit" Value="Send in" />
          </Localization>
        </Process>
        """;

    /// <summary>
    /// Taken once and used both to build the calendars and to state the expected times.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;

    private readonly PostgresFixture _fixture;
    /// <summary>
    /// Set in InitializeAsync and shut down in DisposeAsync.
    /// </summary>
    private WorkflowRuntime _runtime;

    public CalendarsAndLocalizationTests(PostgresFixture fixture) => _fixture = fixture;

    public async Task InitializeAsync()
    {
        var provider = _fixture.CreateProvider();
        await provider.SaveSchemeAsync(Code, false, null, Scheme, null, null);
        _runtime = new WorkflowRuntime(Guid.NewGuid()).WithPersistenceProvider(provider)
            .WithBuilder(new WorkflowBuilder<XElement>(provider, new XmlWorkflowParser(), provider))
            .WithLocalizationProvider(new ProgramTranslations())
            // Plain: every hour of every day is working time.
            .WithCalendar(Calendar.Create("Plain").SetWorkingHours(TimeSpan.FromHours(24)), isDefault: true)
            // Office: 9:00 to 17:00, today a holiday and tomorrow's weekday a weekend day.
            .WithCalendar(Office("Office"))
            // Short: as Office, but tomorrow is a workday from 13:00 to 17:00.
            .WithCalendar(Office("Short", Workday.Create(MonthDay.Create(Today.AddDays(1)), TimeSpan.FromHours(13), TimeSpan.FromHours(4))))
            // Late: 9:00 to 17:00 every day, but today's hours were 0:00 to 0:01, already over.
            .WithCalendar(Calendar.Create("Late").SetStartOfWork(TimeSpan.FromHours(9)).SetWorkingHours(TimeSpan.FromHours(8)).SetYears(
                new Year { YearNumber = Today.Year, Workdays = { Workday.Create(MonthDay.Create(Today), TimeSpan.Zero, TimeSpan.FromMinutes(1)) } }));
        await _runtime.StartAsync();
    }

    public Task DisposeAsync() => _runtime.ShutdownAsync(-1);

    /// <summary>
    /// Builds a calendar working from 9:00 to 17:00 in which today has no working time. Without a
    /// day for tomorrow, tomorrow's weekday becomes a weekend day; with one, tomorrow gets its own
    /// workday.
    /// </summary>
    private static Calendar Office(string name, Workday tomorrow = null)
    {
        var calendar = Calendar.Create(name).SetStartOfWork(TimeSpan.FromHours(9)).SetWorkingHours(TimeSpan.FromHours(8));
        if (tomorrow == null)
            calendar.SetWeekends(Today.AddDays(1).DayOfWeek);
        var today = new Year { YearNumber = Today.Year };
        // A workday of zero length makes today a holiday.
        today.Workdays.Add(Workday.Create(MonthDay.Create(Today), TimeSpan.Zero, TimeSpan.Zero));
        calendar.SetYears(today);
        // Tomorrow falls in the next year when today is the last day of the year, so in that case
        // it goes into a Year of its own.
        if (tomorrow != null && Today.AddDays(1).Year != Today.Year)
            calendar.SetYears(new Year { YearNumber = Today.Year + 1, Workdays = { tomorrow } });
        else if (tomorrow != null)
            today.Workdays.Add(tomorrow);
        return calendar;
    }

    /// <summary>
    /// A null calendar name leaves the scheme's Office calendar in force.
    /// </summary>
    private async Task<Guid> CreateAsync(string calendarName = null)
    {
        var processId = Guid.NewGuid();
        await _runtime.CreateInstanceAsync(new CreateInstanceParams(Code, processId) { CalendarName = calendarName });
        return processId;
    }

    private async Task<(DateTime Remind, DateTime Escalate)> TimersAsync(Guid processId)
    {
        // Each timer is looked up by name; Single fails if either is missing or appears twice.
        var timers = await _runtime.GetProcessTimersAsync(processId);
        return (timers.Single(t => t.Name == "Remind").NextExecutionDateTime, timers.Single(t => t.Name == "Escalate").NextExecutionDateTime);
    }

    [Fact]
    public async Task WorkingTimeTimersSkipTheHolidayAndWeekendOfTheSchemeCalendar()
    {
        var processId = await CreateAsync();

        // On Office, today is a holiday and tomorrow a weekend day, so counting starts at 9:00 the
        // day after tomorrow. Two working hours end at 11:00, and one working day of 8 hours ends
        // at 17:00.
        var dayAfterTomorrow = Today.AddDays(2);
        Assert.Equal((dayAfterTomorrow.AddHours(17), dayAfterTomorrow.AddHours(11)), await TimersAsync(processId));
    }

    [Fact]
    public async Task CalendarNamedAtCreationReplacesTheSchemeCalendarAndIsStored()
    {
        // The times are bracketed by clock readings taken before and after creation, with a second
        // of slack, because the Plain calendar counts from the moment of creation.
        var before = DateTime.Now;
        var processId = await CreateAsync("Plain");
        var after = DateTime.Now;

        var (remind, escalate) = await TimersAsync(processId);
        // On Plain every hour is working time, so one working day comes out as 24 hours and two
        // working hours as two hours.
        Assert.InRange(remind, before.AddDays(1).AddSeconds(-1), after.AddDays(1).AddSeconds(1));
        Assert.InRange(escalate, before.AddHours(2).AddSeconds(-1), after.AddHours(2).AddSeconds(1));

        // The named calendar is stored on the instance.
        var instance = await _runtime.GetProcessInstanceAndFillProcessParametersAsync(processId);
        Assert.Equal("Plain", instance.CalendarName);
    }

    [Fact]
    public async Task ADayWithItsOwnHoursCountsFromItsOwnStart()
    {
        var processId = await CreateAsync("Short");

        // Tomorrow gives 13:00 to 17:00; the rest of a working day's 8 hours falls on the day after.
        var tomorrow = Today.AddDays(1);
        // Escalate's two hours fit inside tomorrow, from 13:00 to 15:00. The day after tomorrow is
        // not a weekend day here, so Remind ends on that day at 13:00.
        Assert.Equal((tomorrow.AddDays(1).AddHours(13), tomorrow.AddHours(15)), await TimersAsync(processId));
    }

    [Fact]
    public async Task TimeCountedAfterTheEndOfTodaysHoursStartsWithTheNextWorkday()
    {
        var processId = await CreateAsync("Late");

        var tomorrow = Today.AddDays(1);
        // With today's minute gone, counting starts tomorrow at 9:00: 11:00 for two working hours
        // and 17:00 for one working day.
        Assert.Equal((tomorrow.AddHours(17), tomorrow.AddHours(11)), await TimersAsync(processId));
    }

    [Fact]
    public async Task UnknownCalendarOrMixedUnitsAreRefused()
    {
        var processId = Guid.NewGuid();
        // A calendar name not registered with the runtime makes creation throw
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _runtime.CreateInstanceAsync(new CreateInstanceParams(Code, processId) { CalendarName = "Moon" }));

        var instance = await _runtime.GetProcessInstanceAndFillProcessParametersAsync(await CreateAsync());
        // Mixing a working-day unit with a plain hour unit in one interval is refused with
        // ArgumentException when the next execution time is computed.
        var mixed = new TimerDefinition { Name = "Mixed", Type = TimerType.Interval, Value = "1wd 2h" };
        await Assert.ThrowsAsync<ArgumentException>(() => _runtime.GetNextExecutionDateTimeAsync(mixed, instance));
    }

    [Fact]
    public async Task StateAndCommandNamesAreTranslatedForTheCulture()
    {
        var processId = await CreateAsync();
        var german = CultureInfo.GetCultureInfo("de-DE");
        var french = CultureInfo.GetCultureInfo("fr-FR");

        // A state translated only for de-DE falls back to its own name for fr-FR.
        Assert.Equal("Entwurf", await _runtime.GetLocalizedStateNameAsync(processId, "Draft", german));
        Assert.Equal("Draft", await _runtime.GetLocalizedStateNameAsync(processId, "Draft", french));
        Assert.Equal("Einreichen", await _runtime.GetLocalizedCommandNameAsync(processId, "Submit", german));
        // For a culture without its own entry, the command takes the entry marked IsDefault, even
        // though that entry's culture is en-US.
        Assert.Equal("Send in", await _runtime.GetLocalizedCommandNameAsync(processId, "Submit", french));
        // A command with no entries at all keeps its name.
        Assert.Equal("Approve", await _runtime.GetLocalizedCommandNameAsync(processId, "Approve", french));

        // Submit has no restriction, so any identity gets it, and the culture passed fills each
        // command's LocalizedName.
        var commands = await _runtime.GetAvailableCommandsAsync(processId, new[] { "alice" }, culture: german);
        Assert.Equal("Einreichen", Assert.Single(commands).LocalizedName);
    }

    [Fact]
    public async Task TheProgramsTranslationsComeBeforeTheSchemes()
    {
        var processId = await CreateAsync();
        var german = CultureInfo.GetCultureInfo("de-DE");

        // The program's translation for Review wins over the scheme's German one, and Approve gets
        // the program's German name.
        Assert.Equal("Prüfung", await _runtime.GetLocalizedStateNameAsync(processId, "Review", german));
        Assert.Equal("Genehmigen", await _runtime.GetLocalizedCommandNameAsync(processId, "Approve", german));
        // Where the program returns null, the scheme's translation is still used.
        Assert.Equal("Entwurf", await _runtime.GetLocalizedStateNameAsync(processId, "Draft", german));
    }

    /// <summary>
    /// Translations the program hands to the runtime: German names for Review and Approve.
    /// </summary>
    private sealed class ProgramTranslations : ILocalizationProvider
    {
        /// <summary>
        /// Matches name, type and culture name together and returns null for anything else, which
        /// leaves the name to the scheme's translations.
        /// </summary>
        public Translation Get(string name, LocalizeType type, CultureInfo culture) => (name, type, culture.Name) switch
        {
            ("Review", LocalizeType.State, "de-DE") => Translation.Create(name, type, culture, "Prüfung"),
            ("Approve", LocalizeType.Command, "de-DE") => Translation.Create(name, type, culture, "Genehmigen"),
            _ => null
        };
    }
}
