/*
 * Checks the step 2 paper rules at values just inside and outside their bounds.
 */
using InstaladorBeldafen.Functions;
using Xunit;

namespace InstaladorBeldafen.Tests
{
    // Regras do Passo 2: largura e comprimento do papel.
    public class PaperRulesTests
    {
        /// <summary>
        /// 80 and 81.9 mm pass while 82 fails, so a width must come within less than 2 mm of a
        /// supported one. 56.1 passes as a second width, and 74, 210 and 0 fail.
        /// </summary>
        [Theory]
        [InlineData(80f, true)]
        [InlineData(81.9f, true)]
        [InlineData(82f, false)]
        [InlineData(56.1f, true)]
        [InlineData(74f, false)]
        [InlineData(210f, false)]
        [InlineData(0f, false)]
        public void IsValidPaperWidth_AcceptsSupportedWidthsWithin2mm(float widthMm, bool valid)
            => Assert.Equal(valid, HelpFunctions.IsValidPaperWidth(widthMm));

        /// <summary>
        /// Lengths from 100 to 500 mm are supported, and 208.1 to 211.9 mm grade Ideal. 297 grades
        /// Discouraged while 295 stays Ok.
        /// </summary>
        [Theory]
        [InlineData(99.9f, HelpFunctions.PaperLengthGrade.Unsupported)]
        [InlineData(100f, HelpFunctions.PaperLengthGrade.Ok)]
        [InlineData(208.1f, HelpFunctions.PaperLengthGrade.Ideal)]
        [InlineData(211.9f, HelpFunctions.PaperLengthGrade.Ideal)]
        [InlineData(212f, HelpFunctions.PaperLengthGrade.Ok)]
        [InlineData(297f, HelpFunctions.PaperLengthGrade.Discouraged)]
        [InlineData(295f, HelpFunctions.PaperLengthGrade.Ok)]
        [InlineData(500f, HelpFunctions.PaperLengthGrade.Ok)]
        [InlineData(500.1f, HelpFunctions.PaperLengthGrade.Unsupported)]
        public void GradePaperHeight_GradesAroundItsBounds(float heightMm, HelpFunctions.PaperLengthGrade grade)
            => Assert.Equal(grade, HelpFunctions.GradePaperHeight(heightMm));
    }
}
