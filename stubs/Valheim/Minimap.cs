// Stand-in for the game's map: the pins on it.
using System.Collections.Generic;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0 }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
    }

    public static Minimap instance;
    public List<PinData> m_pins = new List<PinData>();

    private void Awake() => instance = this;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}
