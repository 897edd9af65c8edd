/*
 * Defines the diagnostics state enums. ThrottleStateValue and RPMStateValue order Accel and Decel
 * oppositely (1/2 versus 2/1), so their values differ.
 */
using VelteVan.Core.Protocol;

namespace VelteVan.Core.Models;

public enum UMStateValue : byte
{
  Init = 0,
  Stop = 1,
  Start = 2,
  Run = 3,
  Cut = 4,
  SafeMode_Run = 5,
  SafeMode_Cut = 6,
  LaunchBoss = 7,
  LaunchBoss_Cut = 8,
}

public enum ThrottleStateValue : byte
{
  Steady = 0,
  Accel = 1,
  Decel = 2,
}

public enum RPMStateValue : byte
{
  Steady = 0,
  Decel = 1,
  Accel = 2,
}

public enum ErrorStatus
{
	Clear,
	Persistent,
	Active
}
