/*
 * Empty public class in the NorvoTia namespace whose only member is a parameterless constructor
 * that does nothing.
 */
namespace NorvoTia
{
    public class MyClass
    {
        public MyClass()
        {
        }
    }
}
