/*
 * Declares an empty public class with no fields, properties or methods.
 */
namespace VelteVan.Core;

public class Class1
{
    
}
