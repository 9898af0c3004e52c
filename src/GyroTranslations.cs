/*
 * Adds English text for the plugin's tokens to Jotunn's localization in one call: the piece's name
 * and description, the cargo chest, both seats and their prompts, and three messages shown to the
 * player.
 */
using System.Collections.Generic;
using Jotunn.Managers;

namespace CoreGyro;

public sealed partial class GyroPlugin
{
    /// <summary>
    /// Registers the English words for every token the piece, its seats, its cargo and its messages show.
    /// </summary>
    void Translate()
    {
        LocalizationManager.Instance.GetLocalization().AddTranslation("English", new Dictionary<string, string>
        {
            { "cg_name", "Core Gyro" },
            { "cg_description", "A Surtling-core gyrocopter with a pilot seat, a standing mast passenger, an 8-slot cargo chest and a survey light." },
            { "cg_cargo", "Core Gyro Cargo" },
            { "cg_pilot", "Core Gyro Pilot Seat" },
            { "cg_passenger", "Core Gyro Passenger Mast" },
            { "cg_enter", "Take the controls" },
            { "cg_grip", "Hold the mast" },
            { "cg_full", "That seat is not available." },
            { "cg_nopower", "No power: start the engine to use the survey light." },
            { "cg_land", "Land and come to a stop, then hold E to exit." },
        });
    }
}
