/*
 * Returns "A"; CompB's ClassB calls this, so CompB depends on CompA.
 */
namespace CompA
{
    public class ClassA
    {
        public static string Hello() { return "A"; }
    }
}
