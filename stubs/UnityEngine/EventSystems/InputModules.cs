// Stand-ins for Unity's input modules. With no input devices they have nothing to read; they are there
// to be found and switched on or off.
namespace UnityEngine.EventSystems
{
    public class BaseInputModule : UIBehaviour { }

    public class StandaloneInputModule : BaseInputModule { }
}
