/*
 * Tests EventService's local event list: creating, duplicating, deleting and saving by id, with
 * each test in a fresh tenant.
 */
using PhotoBoothClient.Models;
using PhotoBoothClient.Services;
using Xunit;

namespace PhotoBoothClient.Tests;

public class EventServiceTests
{
    // A tenant of its own per test, so no test sees another's events.json.
    public EventServiceTests() => AppPaths.CurrentTenantId = Guid.NewGuid().ToString("N");

    [Fact]
    public void CreateDuplicateListAndDelete()
    {
        var service = new EventService();
        var created = service.Create("New Event");
        // Per the assertions below, the duplicate gets " (Copy)" added to its name and a new Id,
        // and is listed after the original.
        service.Duplicate(created);

        var events = service.LoadAll();
        Assert.Equal(new[] { "New Event", "New Event (Copy)" }, events.Select(e => e.Name));
        Assert.NotEqual(events[0].Id, events[1].Id);

        // Deleting the original by Id leaves only the copy.
        service.Delete(created.Id);
        Assert.Equal("New Event (Copy)", Assert.Single(service.LoadAll()).Name);
    }

    [Fact]
    public void SaveOfAnExistingIdReplacesIt()
    {
        var service = new EventService();
        var ev = service.Create("Wedding");
        ev.CountdownSeconds = 5;

        // Saving an event whose Id is already stored replaces that entry, so the list keeps one
        // event, now with a countdown of 5.
        service.Save(ev);

        Assert.Equal(5, Assert.Single(service.LoadAll()).CountdownSeconds);
    }
}
