/*
 * Persistence contract for formatting profiles and user personalization: list profiles, fetch one
 * by id or a rule pack's default, save profiles and personalization, and reset to defaults.
 */
using System.Collections.Generic;
using MelleRix.Core.Enums;
using MelleRix.Core.Personalization;
using MelleRix.Core.Models;

namespace MelleRix.Core.Interfaces
{
public interface IProfileRepository
{
    List<ProfileModel> GetAllProfiles();
    ProfileModel GetProfile(string profileId);
    ProfileModel GetDefaultProfile(RulePackType rulePack);
    void SaveProfile(ProfileModel profile);
    UserPersonalization LoadPersonalization();
    void SavePersonalization(UserPersonalization personalization);
    void ResetToDefaults();
}
}
