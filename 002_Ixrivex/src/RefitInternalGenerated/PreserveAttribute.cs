/*
 * Declares a sealed marker attribute that can be placed on types, members, interfaces and
 * delegates, carrying two boolean flags.
 */
using System;

namespace RefitInternalGenerated
{
	[AttributeUsage(
		AttributeTargets.Class |
		AttributeTargets.Struct |
		AttributeTargets.Enum |
		AttributeTargets.Constructor |
		AttributeTargets.Method |
		AttributeTargets.Property |
		AttributeTargets.Field |
		AttributeTargets.Event |
		AttributeTargets.Interface |
		AttributeTargets.Delegate
	)]
	sealed class PreserveAttribute : Attribute
	{
		/// <summary>
		/// Public fields default to false and can be set as named arguments, as in
		/// [Preserve(AllMembers = true)].
		/// </summary>
		public bool AllMembers;
		public bool Conditional;
	}
}
