using System.Linq;
using Xunit;

namespace Emulator.Tests
{
    /// <summary>
    /// Rules of the instruction set that compiled firmware relies on.
    /// </summary>
    public class CoreRuleTests
    {
        [Fact]
        public void WideLiteralLoadUsesTheWordAlignedPc()
        {
            // nop; ldr.w r0, [pc, #12] (at 0x0800000a, so PC is not word aligned);
            // mov.w r1, #0x20000000; str r0, [r1]; b .; nop; .word 0x12345678
            byte[] image = TestBoard.Image(0xbf00, 0xf8df, 0x000c, 0xf04f, 0x5100, 0x6008, 0xe7fe, 0xbf00, 0x5678, 0x1234);
            using (var board = new TestBoard(cpu => cpu.SetProgramMemory(image)))
            {
                board.Run();
                Assert.True(TestBoard.WaitFor(() => board.ReadWord(0x20000000) == 0x12345678));
            }
        }

        /// <summary>
        /// Runs code that stores its results from 0x20000004 on and then 1 at 0x20000000, and
        /// returns the results.
        /// </summary>
        static uint[] Results(int count, params ushort[] code)
        {
            using (var board = new TestBoard(cpu => cpu.SetProgramMemory(TestBoard.Image(code))))
            {
                board.Run();
                Assert.True(TestBoard.WaitFor(() => board.ReadWord(0x20000000) == 1));
                return Enumerable.Range(1, count).Select(i => board.ReadWord(0x20000000 + (uint)i * 4)).ToArray();
            }
        }

        [Fact]
        public void ArithmeticSetsTheFlagsThatBranchesTest()
        {
            // mov.w r7, #0x20000000; mvn r0, #0x80000000; movs r1, #0; subs r1, #1; movs r2, #0;
            // cmp r0, r1 (0x7fffffff - -1 overflows); ble 1f; movs r2, #1; 1: str r2, [r7, #4];
            // movs r3, #10; movs r4, #3; cmp r3, r3 (C 1); sbcs r3, r4; sbc.w r6, r4, #1;
            // str r3, [r7, #8]; str r6, [r7, #12]; negs r5, r4; str r5, [r7, #16];
            // movs r2, #0; cmp r3, r3 (Z 1); add r8, r4; bne 2f; movs r2, #1; 2: str r2, [r7, #20];
            // movs r2, #0; teq r4, #3; bne 3f; movs r2, #1; 3: str r2, [r7, #24];
            // movw r0, #0x5678; movt r0, #0x1234; str r0, [r7, #28]; movs r0, #1; str r0, [r7]; b .
            var results = Results(7, 0xf04f, 0x5700, 0xf06f, 0x4000, 0x2100, 0x3901, 0x2200, 0x4288, 0xdd00, 0x2201,
                0x607a, 0x230a, 0x2403, 0x429b, 0x41a3, 0xf164, 0x0601, 0x60bb, 0x60fe, 0x4265, 0x613d,
                0x2200, 0x429b, 0x44a0, 0xd100, 0x2201, 0x617a, 0x2200, 0xf094, 0x0f03, 0xd100, 0x2201,
                0x61ba, 0xf245, 0x6078, 0xf2c1, 0x2034, 0x61f8, 0x2001, 0x6038, 0xe7fe);
            Assert.Equal(new uint[] { 1, 7, 2, 0xFFFFFFFD, 1, 1, 0x12345678 }, results);
        }

        [Fact]
        public void ShiftsByZeroThirtyTwoAndMore()
        {
            // mov.w r7, #0x20000000; mov.w r0, #0x80000000; movs r2, #0; lsrs r1, r0, #32;
            // adcs r2, r2; str r1, [r7, #4]; str r2, [r7, #8]; asrs r1, r0, #32; str r1, [r7, #12];
            // movs r1, #1; movs r3, #32; movs r2, #0; lsls r1, r3; adcs r2, r2; str r1, [r7, #16];
            // str r2, [r7, #20]; movs r3, #0; movs r2, #0; lsrs r0, r3 (C 0 stays); adcs r2, r2;
            // str r0, [r7, #24]; str r2, [r7, #28]; movs r3, #40; asrs r0, r3; str r0, [r7, #32];
            // movs r3, #0; asr.w r0, r0, r3; str r0, [r7, #36]; movs r0, #1; str r0, [r7]; b .
            var results = Results(9, 0xf04f, 0x5700, 0xf04f, 0x4000, 0x2200, 0x0801, 0x4152, 0x6079, 0x60ba, 0x1001,
                0x60f9, 0x2101, 0x2320, 0x2200, 0x4099, 0x4152, 0x6139, 0x617a, 0x2300, 0x2200, 0x40d8,
                0x4152, 0x61b8, 0x61fa, 0x2328, 0x4118, 0x6238, 0x2300, 0xfa40, 0xf003, 0x6278, 0x2001,
                0x6038, 0xe7fe);
            Assert.Equal(new uint[] { 0, 1, 0xFFFFFFFF, 0, 1, 0x80000000, 0, 0xFFFFFFFF, 0xFFFFFFFF }, results);
        }

        [Fact]
        public void LoadAndStoreMultipleTransferTheBaseRegister()
        {
            // mov.w r7, #0x20000000; add.w r0, r7, #64; movs r1, #0x11; movs r2, #0x22;
            // str r1, [r0]; str r2, [r0, #4]; mov r3, r0; ldmia r3, {r2, r3}; str r2, [r7, #4];
            // str r3, [r7, #8]; mov r4, r0; movs r5, #0x55; stmia r4!, {r4, r5}; str r4, [r7, #12];
            // ldr r6, [r0]; str r6, [r7, #16]; movs r0, #1; str r0, [r7]; b .
            var results = Results(4, 0xf04f, 0x5700, 0xf107, 0x0040, 0x2111, 0x2222, 0x6001, 0x6042, 0x4603, 0xcb0c,
                0x607a, 0x60bb, 0x4604, 0x2555, 0xc430, 0x60fc, 0x6806, 0x613e, 0x2001, 0x6038, 0xe7fe);
            Assert.Equal(new uint[] { 0x11, 0x22, 0x20000048, 0x20000040 }, results);
        }

        [Fact]
        public void ExtendsSignExtendAndRotateByBytes()
        {
            // mov.w r7, #0x20000000; movw r0, #0x8080; sxtb.w r1, r0; str r1, [r7, #4];
            // sxth.w r1, r0; str r1, [r7, #8]; movs r2, #1; sxtab r1, r2, r0; str r1, [r7, #12];
            // revsh.w r1, r0; str r1, [r7, #16]; movw r0, #0x1234; uxtb.w r1, r0, ror #8;
            // str r1, [r7, #20]; movs r0, #1; str r0, [r7]; b .
            var results = Results(5, 0xf04f, 0x5700, 0xf248, 0x0080, 0xfa4f, 0xf180, 0x6079, 0xfa0f, 0xf180, 0x60b9,
                0x2201, 0xfa42, 0xf180, 0x60f9, 0xfa90, 0xf1b0, 0x6139, 0xf241, 0x2034, 0xfa5f, 0xf190,
                0x6179, 0x2001, 0x6038, 0xe7fe);
            Assert.Equal(new uint[] { 0xFFFFFF80, 0xFFFF8080, 0xFFFFFF81, 0xFFFF8080, 0x12 }, results);
        }

        [Fact]
        public void LongMultiplyAccumulatesRdHiRdLo()
        {
            // mov.w r7, #0x20000000; movs r0, #2; movs r1, #3; then with r2 and r3 both 1:
            // smlal r2, r3, r0, r1; umlal r2, r3, r0, r1; umaal r2, r3, r0, r1, each storing r2
            // and r3; movs r0, #1; str r0, [r7]; b .
            var results = Results(6, 0xf04f, 0x5700, 0x2002, 0x2103, 0x2201, 0x2301, 0xfbc0, 0x2301, 0x607a, 0x60bb,
                0x2201, 0x2301, 0xfbe0, 0x2301, 0x60fa, 0x613b, 0x2201, 0x2301, 0xfbe0, 0x2361, 0x617a,
                0x61bb, 0x2001, 0x6038, 0xe7fe);
            Assert.Equal(new uint[] { 7, 1, 7, 1, 8, 0 }, results);
        }
    }
}
