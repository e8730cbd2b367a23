namespace Elyza2013
{
    // A chatter that answers what is said to it: LyncController keeps one for each conversation.
    public interface Charles
    {
        string respond(string input);
    }
}
