/*
 * Declares a model class with only an empty parameterless constructor and no state.
 */
namespace DraviLin.Model
{
    public class CurrentUsers
    {
        public CurrentUsers()
        {
        }
    }
}
