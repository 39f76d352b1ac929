/*
 * Pins the exact JSON written by the request payload types and by Json, and how Json,
 * CallPageEvent and CallLogic read or combine payloads. The comparisons are whole strings, so key
 * order, null handling and date format are all part of what is checked.
 */
using Evlevel.Core;

namespace Evlevel.Tests.Core;

public class RequestBodyTests
{
    /// <summary>
    /// Two in the morning at +02:00, which the payloads write as midnight UTC with milliseconds and
    /// a Z suffix.
    /// </summary>
    static readonly DateTimeOffset Due = new(2024, 5, 1, 2, 0, 0, TimeSpan.FromHours(2));

    [Fact]
    public void New_card_payload_sends_only_what_is_set()
    {
        // The empty description and the null argument are left out, while zero story points is
        // still sent; CardType.ChangeRequest is written as CHANGE_REQUEST.
        Assert.Equal("""{"listId":"l1","title":"T","priority":"HIGH","type":"CHANGE_REQUEST","dueDate":"2024-05-01T00:00:00.000Z","storyPoints":0}""",
            new NewCardPayload("l1", "T", "", Priority.HIGH, CardType.ChangeRequest, null, Due, 0).ToJson());
        Assert.Equal("""{"listId":"l1","title":"T"}""", new NewCardPayload("l1", "T").ToJson());
    }

    [Fact]
    public void Card_patch_writes_explicit_nulls_to_clear()
    {
        // Unlike the new-card payload, a patch writes null for Due(null) and Points(null) so the
        // server clears them; keys follow the call order.
        Assert.Equal("""{"priority":"CRITICAL","type":"BUG","dueDate":null,"storyPoints":null,"startDate":"2024-05-01T00:00:00.000Z"}""",
            new CardPatch().Priority(Priority.CRITICAL).Type(CardType.Bug).Due(null).Points(null).Start(Due).ToString());
    }

    [Fact]
    public void Epic_draft_leaves_out_null_fields_but_sends_an_empty_description()
    {
        // Null draft fields are omitted, but an empty description is sent, as the second case
        // shows.
        Assert.Equal("""{"status":"DONE"}""", new EpicDraft(null, null, null, "DONE", null).ToJson());
        Assert.Equal("""{"title":"E","description":"","color":"#fff","targetDate":"2024-05-01T00:00:00.000Z"}""",
            new EpicDraft("E", "", "#fff", null, Due).ToJson());
    }

    [Fact]
    public void Json_drops_nulls_keeps_dictionary_keys_and_reads_bad_payloads_as_null()
    {
        // Null properties are dropped, and dictionary keys such as "User_1" are written unchanged
        // rather than renamed.
        Assert.Equal("""{"b":1,"names":{"User_1":"Ann"}}""", Json.Write(new { a = (string?)null, b = 1, names = new Dictionary<string, string> { ["User_1"] = "Ann" } }));
        using var doc = System.Text.Json.JsonDocument.Parse("""[{"message":{"id":"m","meta":{"call":{"id":"k"}}}},[1]]""");
        // Nested meta.call is read into typed objects; the second element is an array, so reading
        // it as a Message gives null instead of throwing.
        Assert.Equal("k", Json.Parse<Dictionary<string, Message>>(doc.RootElement[0])!["message"].Meta!.Call!.Id);
        Assert.Null(Json.Parse<Message>(doc.RootElement[1]));
        // "ARCHIVED" is read into the enum member archived, so status names are matched ignoring
        // case.
        Assert.Equal(BoardStatus.archived, Json.Parse<Board>(System.Text.Json.JsonDocument.Parse("""{"id":"b","title":"B","status":"ARCHIVED"}""").RootElement)!.Status);
    }

    [Fact]
    public void Call_page_events_are_read_from_objects_and_json_strings_only()
    {
        // An event can be a JSON object or a JSON string that holds one; a missing type, an array
        // or text that isn't JSON all give null.
        Assert.Equal(2, CallPageEvent.Parse("""{"type":"state","mic":true,"remote":2}""")!.Remote);
        Assert.Equal("noanswer", CallPageEvent.Parse("\"{\\\"type\\\":\\\"noanswer\\\"}\"")!.Type);
        Assert.Null(CallPageEvent.Parse("{\"mic\":true}"));
        Assert.Null(CallPageEvent.Parse("[1]"));
        Assert.Null(CallPageEvent.Parse("not json"));
    }

    [Fact]
    public void Call_logic_follows_the_newest_card_and_my_part_in_it()
    {
        // The id joins the call id and the ended flag, so two cards of one call have different
        // ids.
        Message Card(string callId, bool ended) => new() { Id = callId + ended, Meta = new MessageMeta { Call = new CallInfo { Id = callId, EndedAt = ended ? DateTimeOffset.Now : null } } };
        // An ended card for the same call means there is no live call, and a message without call
        // meta is passed over.
        Assert.Null(CallLogic.LiveCall([Card("a", false), Card("a", true)]));
        Assert.Equal("b", CallLogic.LiveCall([Card("b", false), new Message { Id = "x" }])!.Id);
        var call = new CallInfo { Participants = [new() { UserId = "u1" }, new() { UserId = "u1" }, new() { UserId = "u2", LeftAt = DateTimeOffset.Now }] };
        // u1 appears twice but counts once, and u2 has left, so one person is in the call.
        Assert.Equal(1, CallLogic.InCallCount(call));
        Assert.True(CallLogic.StopsRinging(call, "u1"));
        Assert.False(CallLogic.StopsRinging(call, "u3"));
        Assert.True(CallLogic.StopsRinging(new CallInfo { DeclinedUserIds = ["u3"] }, "u3"));
        var original = Card("a", false);
        var updated = CallLogic.WithCall(original, call);
        // WithCall returns a message with a new Meta holding the given call, and leaves the
        // original's call untouched.
        Assert.NotSame(original.Meta, updated.Meta);
        Assert.Equal("a", original.Meta!.Call!.Id);
        Assert.Same(call, updated.Meta!.Call);
    }
}
