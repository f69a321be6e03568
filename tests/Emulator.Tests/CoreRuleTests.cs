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
    }
}
