/*
 * Week positions starting at First = 1 and ending at Last = 5, so 0 is not a member.
 */
namespace NorveTor.Models
{
    public enum WeekOfMonth
    {
        First = 1,
        Second,
        Third,
        Fourth,
        Last
    }
}
