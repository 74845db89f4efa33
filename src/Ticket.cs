/*
 * Plain data holder for one ticket's ID, subject and content.
 */
namespace drateDex.Helpdesk.Notifier
{
    public class Ticket
    {
        public int ID { get; set; }
        public string Subject { get; set; }
        public string Content { get; set; }
    }
}
