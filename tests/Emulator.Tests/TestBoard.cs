using System;
using System.IO;
using System.Threading;
using Emulator;

// Each board runs threads of its own and the timers' callbacks need the thread pool, so the tests
// run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Emulator.Tests
{
    /// <summary>
    /// A CPU loaded with one of the test firmware ELF files, started as the main window starts it.
    /// Dispose kills it, so the worker threads end.
    /// </summary>
    sealed class TestBoard : IDisposable
    {
        public Stm32Cpu Cpu { get; } = new Stm32Cpu();

        public TestBoard(string firmware)
            : this(cpu => cpu.LoadElf(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Firmware", firmware + ".elf")))
        {
        }

        public TestBoard(Action<Stm32Cpu> load)
        {
            load(Cpu);
            Cpu.RunWorkerAsync();
            // The worker's first pass resets the core, which would stop a Run given before it.
            Assert(WaitFor(() => Cpu.GetSP() == 0x20020000), "the core did not reset");
        }

        /// <summary>
        /// A flash image whose reset vector points at the code, placed at 0x08000008.
        /// </summary>
        public static byte[] Image(params ushort[] code)
        {
            var image = new byte[0x80000];
            BitConverter.GetBytes(0x20020000).CopyTo(image, 0);
            BitConverter.GetBytes(0x08000009).CopyTo(image, 4);
            Buffer.BlockCopy(code, 0, image, 8, code.Length * 2);
            return image;
        }

        public void Run()
        {
            Cpu.Run();
        }

        public uint ReadWord(uint address)
        {
            return BitConverter.ToUInt32(Cpu.ReadMemoryBlock(address, 4), 0);
        }

        /// <summary>
        /// Polls until the condition holds; false after the timeout.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            for (int i = 0; i < milliseconds / 10; i++)
            {
                if (condition())
                    return true;
                Thread.Sleep(10);
            }
            return condition();
        }

        static void Assert(bool condition, string message)
        {
            if (!condition)
                throw new TimeoutException(message);
        }

        /// <summary>
        /// Resets the board first, which stops its SysTick and timers, so that their callbacks do
        /// not load the thread pool for the tests that follow.
        /// </summary>
        public void Dispose()
        {
            Cpu.Reset();
            Cpu.Kill();
        }
    }
}
