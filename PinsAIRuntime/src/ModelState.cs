/*
 * Enumerates six states; Unloaded is value zero and therefore the default.
 */
namespace Pins.AI.Runtime;

public enum ModelState { Unloaded, Loading, Ready, Busy, Failed, Unavailable }
