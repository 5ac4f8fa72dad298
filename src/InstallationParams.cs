/*
 * Declares six enumerations of named options; none sets explicit values, so each member's integer
 * follows declaration order from zero.
 */
namespace BrariNia
{
	public enum InstallType
	{
		Beta,
		Archive,
		Current
	}

	public enum Operation
	{
		Install,
		Validate
	}

	public enum PelrovanSystem
	{
		Flow,
		InVision,
		InFront
	}

    public enum InstallOperation
	{
		Create,
		Delete,
		Upgrade,
		Cancel
    }

	public enum Download
	{
		Success,
		Cancelled,
		Running
	}

	public enum Theme
	{
		Default,
		Dark,
		Olive
	}

}
