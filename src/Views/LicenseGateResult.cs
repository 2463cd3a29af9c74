/*
 * Lists the three outcomes a license gate result can hold.
 */
namespace CueDirector.Views;

public enum LicenseGateResult { DemoMode, Licensed, Closed }
