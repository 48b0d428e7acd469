/*
 * An empty class that DCLib instantiates when invoking AdditionalParseClass parse methods.
 */
namespace Telrevia.DataCraft.Lib;

public class DataCraftExtension
{
}
