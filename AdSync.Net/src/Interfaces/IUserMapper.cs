using AdSync.Net.Models;

namespace AdSync.Net.Interfaces
{
    /// <summary>Maps directory users to and from the application's user type.</summary>
    public interface IUserMapper<TAppUser> where TAppUser : class
    {
        TAppUser MapFromAdUser(AdUser adUser);
        TAppUser UpdateFromAdUser(TAppUser existingAppUser, AdUser adUser);
        bool HasChanges(TAppUser appUser, AdUser adUser);
    }
}
