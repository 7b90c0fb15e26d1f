/// <summary>
/// Declares a plain class with no members, base class or implemented interfaces.
/// </summary>
public class MyDisposableClass
{

}
