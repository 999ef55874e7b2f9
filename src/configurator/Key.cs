/*
 * Defines Key, an internal class whose only member is an empty public constructor.
 */
namespace configurator
{
	class Key
	{
		public Key() { }
	}
}
