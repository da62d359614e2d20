/*
 * What a product card is doing right now; None and Idle name the same resting state.
 */
namespace SELTAVEX.ControlCenter.Models;

public enum ProductOperation { None, Idle = None, Verifying, Installing, Updating, Uninstalling }
