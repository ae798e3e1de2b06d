/*
 * Calls CompA's ClassA.Hello and appends "B", so the result is "AB".
 */
namespace CompB
{
    public class ClassB
    {
        public static string Hello() { return CompA.ClassA.Hello() + "B"; }
    }
}
