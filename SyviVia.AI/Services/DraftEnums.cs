/*
 * Purpose and tone choices for message drafts, each member given an explicit number.
 */
namespace SyviVia.AI.Services;

public enum DraftPurpose
{
    MeetingRequest = 0,
    FollowUp = 1,
    Introduction = 2,
    ThankYou = 3,
    Birthday = 4,
    Reminder = 5,
    Custom = 6
}

public enum DraftTone
{
    Professional = 0,
    Friendly = 1,
    Short = 2,
    Formal = 3
}
