/*
 * A public class whose only member is an empty constructor.
 */
namespace QuaneDex
{
    public class InitUILib
    {
        public InitUILib()
        {
            
        }
    }
}
