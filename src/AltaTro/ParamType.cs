/*
 * Parameter value kinds: text, area, length, boolean and angle.
 */
namespace AltaTro {
    public enum ParamType { Text, Area, Length, Bool, Angle }
}
