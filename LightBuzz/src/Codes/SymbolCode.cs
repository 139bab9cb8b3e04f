/*
 * Five codes numbered in order from zero to four.
 */
namespace Codes
{
    enum SymbolCode
    {
        FirstCode = 0,
        SecondCode = 1,
        ThirdCode = 2,
        FourthCode = 3,
        FifthCode = 4,
    }

}
