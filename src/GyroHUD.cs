/*
 * Draws an immediate-mode flight panel in the bottom-right corner while the local player sits in a
 * GyroSeat on a valid vehicle and no inventory, menu or console is open. It reads engine,
 * throttle, speed, height, pitch, hull and mode state from the vehicle on each GUI pass, builds
 * its text styles once, and restores the GUI matrix, color and depth it changes.
 */
using UnityEngine;

namespace CoreGyro;

public sealed class GyroHUD : MonoBehaviour
{
    static readonly Color Gold = new(0.88f, 0.69f, 0.35f);
    static readonly Color White = new(0.94f, 0.93f, 0.88f);

    GUIStyle heading;
    GUIStyle label;
    GUIStyle small;

    static void Fill(Rect rect, Color color)
    {
        GUI.color = color;
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
    }

    void OnGUI()
    {
        var player = Player.m_localPlayer;
        if (!player || InventoryGui.IsVisible() || Menu.IsVisible() || Console.IsVisible()) return;
        if (player.GetDoodadController() is not GyroSeat seat || !seat || !seat.Vehicle || !seat.Vehicle.Valid) return;
        var gyro = seat.Vehicle;

        // Styles are created on the first draw because GUI.skin is only usable inside OnGUI.
        if (heading == null)
        {
            heading = new GUIStyle(GUI.skin.label) { fontSize = 19, fontStyle = FontStyle.Bold };
            label = new GUIStyle(GUI.skin.label) { fontSize = 17 };
            small = new GUIStyle(GUI.skin.label) { fontSize = 13 };
            heading.normal.textColor = Gold;
            label.normal.textColor = White;
            small.normal.textColor = new Color(0.73f, 0.76f, 0.75f);
        }

        var oldMatrix = GUI.matrix;
        var oldColor = GUI.color;
        var oldDepth = GUI.depth;
        try
        {
            // Scale follows a 1080-line reference: 1440 lines gives 1.33, while 720 gives 0.67 and
            // is raised to 0.7.
            var scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 1.6f);
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * scale);
            GUI.depth = -20;
            // Dividing by scale keeps the 350 by 246 panel 24 units from the right and bottom
            // edges in scaled space.
            var x = Screen.width / scale - 374f; var y = Screen.height / scale - 270f;
            Fill(new Rect(x, y, 350, 246), new Color(0.04f, 0.055f, 0.065f, 0.91f));
            Fill(new Rect(x, y, 350, 3), Gold);
            GUI.color = Color.white;
            GUI.Label(new Rect(x + 14, y + 9, 180, 26), "CORE GYRO", heading);
            GUI.Label(new Rect(x + 190, y + 11, 150, 24), gyro.EngineOn ? (gyro.SpunUp ? "ENGINE RUNNING" : "STARTING...") : "ENGINE OFF", small);
            GUI.Label(new Rect(x + 14, y + 41, 320, 25), "THROTTLE   " + Mathf.RoundToInt(gyro.PowerPercent) + "%", label);
            Fill(new Rect(x + 15, y + 69, 320, 11), new Color(0.15f, 0.18f, 0.19f));
            // Bar width tracks throttle, so 45% fills 144 of 320 units; the bar turns grey when
            // the engine is off.
            Fill(new Rect(x + 15, y + 69, 320 * Mathf.Clamp01(gyro.PowerPercent / 100), 11), gyro.EngineOn ? Gold : new Color(.45f, .47f, .48f));
            GUI.color = Color.white;
            // Multiplying by 3.6 converts metres per second to km/h.
            GUI.Label(new Rect(x + 14, y + 89, 170, 25), "SPEED  " + (gyro.DisplaySpeed * 3.6f).ToString("F1") + " km/h", label);
            GUI.Label(new Rect(x + 187, y + 89, 150, 25), "HEIGHT  " + gyro.HeightAboveSurface.ToString("F1") + " m", label);
            // The format shows an explicit sign and rounds to whole degrees.
            GUI.Label(new Rect(x + 14, y + 118, 170, 25), "PITCH  " + gyro.DisplayPitch.ToString("+0;-0;0") + " deg", label);
            GUI.Label(new Rect(x + 187, y + 118, 150, 25), "HULL  " + Mathf.RoundToInt(gyro.HullPercent) + "%", label);
            // Parked wins over brake, brake over reverse and reverse over hover; under hover,
            // power below 50% is reported before position hold.
            GUI.Label(new Rect(x + 14, y + 147, 325, 24), gyro.Parked ? (gyro.ReverseSelected ? "PARKED - REVERSE" : "PARKED") : gyro.AirbrakeOn ? "BRAKE HELD" : gyro.ReverseSelected ? "REVERSE SELECTED" : gyro.HoverOn ? gyro.PowerPercent < 50 ? "HOVER - LOW POWER" : gyro.HoverLocked ? "HOVER - POSITION HOLD" : "HOVER - BRAKING" : "CRUISE", label);
            // Control hints swap between the hover and cruise layouts.
            GUI.Label(new Rect(x + 14, y + 179, 325, 20), gyro.HoverOn ? "SPACE UP  |  C DOWN  |  Q/E RUDDER" : "SHIFT +  |  CTRL -  |  W/S PITCH  |  A/D BANK", small);
            GUI.Label(new Rect(x + 14, y + 199, 325, 20), gyro.HoverOn ? "V CRUISE  |  RMB BRAKE  |  SHIFT + / CTRL -" : "Q/E  |  R GEAR  |  RMB BRAKE  |  V HOVER", small);
            GUI.Label(new Rect(x + 14, y + 219, 325, 20), "STOP ENGINE + HOLD E 1.5s TO EXIT", small);
        }
        finally { GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.depth = oldDepth; }
    }
}
