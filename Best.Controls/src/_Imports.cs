/*
 * Declares the partial _Imports class with an empty Execute method.
 */
namespace Best.Controls;

public partial class _Imports
{
    protected void Execute()
    {
    }
}
