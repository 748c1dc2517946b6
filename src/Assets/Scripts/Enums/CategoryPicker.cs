// Names the skybox colours: _GroundColor, _HorizonColor, _SkyColor.
public enum CategoryPicker
{
    Ground,
    Horizon,
    Sky
}
