/*
 * Declares an empty public class named Class1 in the AlviDor namespace.
 */
namespace AlviDor
{
    public class Class1
    {
    }
}
