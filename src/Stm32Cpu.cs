/*
 * Emulates a processor core running Thumb code over a memory map of flash, SRAM, peripheral and
 * unused regions, chosen by the top three bits of each address. Callers on other threads load code
 * with LoadElf, FlashWrite or SetProgramMemory, read and write registers and memory, set
 * breakpoints and change the run state. Interrupts enter through Interrupt or QueueException into
 * a locked pending list sorted by priority. Each loop pass applies a reset, idles, or takes the
 * most urgent pending exception or runs one CpuStep, which fetches and decodes a 16- or 32-bit
 * instruction from the flash array. After that, an EXC_RETURN value in PC unstacks the exception
 * frame, and the suspend, breakpoint and step checks may halt the core and raise CpuSuspended.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using ELFSharp.ELF;
using ELFSharp.ELF.Segments;

namespace Emulator
{
	/// <summary>
	/// Runs the core on the BackgroundWorker thread in OnDoWork. Run, Step, Suspend, Reset and Kill
	/// are called from other threads and only set the fields run, suspend, reset and shutdown,
	/// which the loop reads between instructions; Reset then waits until the loop has taken it.
	/// </summary>
	public class Stm32Cpu : BackgroundWorker
	{
		/// <summary>
		/// Thread is the mode after reset. Exception entry in OnDoWork switches to Handler, and the
		/// EXC_RETURN value found in PC on exit chooses which mode resumes; preemption and the
		/// priority-stack checks depend on this value.
		/// </summary>
		enum CortexM4Mode
		{
			Thread,
			Handler
		}

		/// <summary>
		/// Shift kinds understood by Shift_C. SRType_None passes the value and carry through
		/// unchanged, and SRType_RRX always shifts by one, with the incoming carry becoming the new
		/// bit 31.
		/// </summary>
		protected enum SRType
		{
			SRType_None,
			SRType_LSL,
			SRType_LSR,
			SRType_ASR,
			SRType_ROR,
			SRType_RRX
		}

		/// <summary>
		/// Thrown by the decoders and shift helpers for encodings they do not handle. CpuStep
		/// catches it, queues exception 3 and reports the instruction address, so it never
		/// propagates out of CpuStep.
		/// </summary>
		class InvalidInstructionException : Exception
		{
			public InvalidInstructionException()
			{
			}
		}

		/// <summary>
		/// One queued exception: its number and the priority computed when it was queued. The
		/// pending list is sorted ascending on Priority, so smaller numbers are taken first; later
		/// changes to the priority registers do not reorder an entry already queued.
		/// </summary>
		class PendingException
		{
			public int ExceptionNo { get; set; }
			public int Priority { get; set; }
		}


		/// <summary>
		/// Taken from flash.ProgramMemory in the constructor. Instruction fetch and the reset
		/// vectors at offsets 0 and 4 read this array directly, without going through memoryMap.
		/// </summary>
		byte[] programMem;


		InternalPeripheralMemory internalPeripherals;
		PeripheralMemory peripherals;


		/// <summary>
		/// Indexed by address &gt;&gt; 29, so each entry serves a 512 MiB slice: 0 flash, 1 SRAM, 2
		/// peripherals, 3 to 6 unused, 7 internal peripherals. Example: 0x20000100 &gt;&gt; 29 is
		/// 1, SRAM; 0xE000E010 &gt;&gt; 29 is 7. Each region receives the full address, not an
		/// offset.
		/// </summary>
		IMemory[] memoryMap;
		public PeripheralMemory Peripherals {
			get {
				return peripherals;
			}
		}


		FlashMemory flash = new FlashMemory(0x80000, 0x08000000);
		public Sram Sram {
			get {
				return sram;
			}
		}

		Sram sram = new Sram(0x30000, 0x20000000);

		/// <summary>
		/// Each entry is compared with PC after every executing pass in OnDoWork; only Address is
		/// tested there, and Kind only matters when removing. SetBreakpoint does not check for
		/// duplicates.
		/// </summary>
		List<Breakpoint> breakpoints = new List<Breakpoint>();

		/// <summary>
		/// Raised by ReportStatus from both the worker thread and caller threads, so handlers run
		/// on whichever thread made the report.
		/// </summary>
		public event EventHandler<CpuStatusEventArgs> StatusChanged;
		public event EventHandler<SuspendEventArgs> CpuSuspended;

		/// <summary>
		/// R0 to R15; the PC, SP and LR properties alias entries 15, 13 and 14, so a decoder
		/// writing R[15] performs a branch.
		/// </summary>
		uint[] regs = new uint[16];
		protected uint[] R {
			get {
				return regs;
			}
		}
		protected uint PC {
			get {
				return R[15];
			}
			set {
				R[15] = value;
			}
		}
		protected uint SP {
			get {
				return R[13];
			}
			set {
				R[13] = value;
			}
		}
		protected uint LR {
			get {
				return R[14];
			}
			set {
				R[14] = value;
			}
		}
		/// <summary>
		/// Packs the flag fields into bits 31 to 27, T into bit 24, ITSTATE from bit 8 and
		/// ISR_NUMBER from bit 0. Exception entry pushes this value and exception return writes it
		/// back through the setter, which splits it into the same fields.
		/// </summary>
		protected uint PSR {
			get {
				return (flagN << 31) | (flagZ << 30) | (flagC << 29) | (flagV << 28) | (flagQ << 27)
				| (T << 24) | (ITSTATE << 8) | (ISR_NUMBER);
			}
			set {
				flagN = value >> 31;
				flagZ = (value >> 30) & 1;
				flagC = (value >> 29) & 1;
				flagV = (value >> 28) & 1;
				flagQ = (value >> 27) & 1;
				T = (value >> 24) & 1;
				ITSTATE = (value >> 8) & 0x3F;
				ISR_NUMBER = (value >> 0) & 0x1ff;
			}
		}
		protected uint APSR {
			get {
				return (PSR & 0x0f800000);
			}
		}
		protected uint EPSR {
			get {
				return (PSR & 0x0700fe00);
			}
		}
		protected uint IPSR {
			get {
				return (PSR & 0x000000ff);
			}
		}
		/// <summary>
		/// Each flag holds 0 or 1. Arithmetic reads these uint forms directly, as when ADC adds
		/// flagC or SBC subtracts 1 - flagC; the bFlag wrappers below convert to and from bool.
		/// </summary>
		protected uint flagN { get; set; }
		protected uint flagZ { get; set; }
		protected uint flagC { get; set; }
		protected uint flagV { get; set; }
		protected uint flagQ { get; set; }
		protected bool bFlagN {
			get {
				return flagN != 0;
			}
			set {
				flagN = value ? 1u : 0u;
			}
		}
		protected bool bFlagZ {
			get {
				return flagZ != 0;
			}
			set {
				flagZ = value ? 1u : 0u;
			}
		}
		protected bool bFlagC {
			get {
				return flagC != 0;
			}
			set {
				flagC = value ? 1u : 0u;
			}
		}
		protected bool bFlagV {
			get {
				return flagV != 0;
			}
			set {
				flagV = value ? 1u : 0u;
			}
		}
		protected bool bFlagQ {
			get {
				return flagQ != 0;
			}
			set {
				flagQ = value ? 1u : 0u;
			}
		}
		/// <summary>
		/// Exception number of the active handler: set on exception entry, cleared by reset and
		/// restored from the stacked PSR on exception return.
		/// </summary>
		protected uint ISR_NUMBER { get; set; }
		/// <summary>
		/// IT block state: bits 7 to 4 hold the condition for the current instruction and bits 3 to
		/// 0 the mask, whose low four bits are zero outside a block. CpuStep advances it after each
		/// instruction.
		/// </summary>
		protected uint ITSTATE { get; set; }
		protected bool IsInItBlock {
			get {
				return (ITSTATE & 0xf) != 0;
			}
		}
		/// <summary>
		/// A mask of exactly 1000 in binary marks the block's last instruction, after which CpuStep
		/// clears ITSTATE.
		/// </summary>
		protected bool IsLastInItBlock {
			get {
				return (ITSTATE & 0xf) == 0x8;
			}
		}
		/// <summary>
		/// Evaluates the condition held in ITSTATE bits 7 to 4; an instruction inside an IT block
		/// is skipped when this is false.
		/// </summary>
		protected bool ConditionPassed {
			get {
				return EvaluateCond((ITSTATE & 0xF0) >> 4);
			}
		}

		/// <summary>
		/// Bits 3 to 1 of cond pick the test and bit 0 inverts it. Example: cond 0xB gives 0xB
		/// &gt;&gt; 1 = 5, the N == V test, and its set bit 0 turns that into N != V; cond 0xE
		/// gives 7, always true, while 0xF would invert that to false.
		/// </summary>
		bool EvaluateCond(uint cond)
		{
			bool result = false;
			switch (cond >> 1)
			{
				case 0:
					result = bFlagZ;
					break;
				case 1:
					result = bFlagC;
					break;
				case 2:
					result = bFlagN;
					break;
				case 3:
					result = bFlagV;
					break;
				// C set and Z clear; with bit 0 set, cond 9, this becomes C clear or Z set.
				case 4:
					result = bFlagC & !bFlagZ;
					break;
				case 5:
					result = (bFlagN == bFlagV);
					break;
				case 6:
					result = (bFlagN == bFlagV) & !bFlagZ;
					break;
				case 7:
					result = true;
					break;
			}
			if ((cond & 1) != 0)
				result = !result;
			return result;
		}
		protected uint T { get; set; }
		protected uint PRIMASK { get; set; }
		protected uint FAULTMASK { get; set; }
		protected uint BASEPRI { get; set; }
		protected uint CONTROL { get; set; }
		/// <summary>
		/// Bit 0 of CONTROL. This setter and the next two OR the value into place without masking
		/// it, so they expect 0 or 1.
		/// </summary>
		protected uint nPRIV {
			get {
				return CONTROL & 0x1;
			}
			set {
				CONTROL = (CONTROL & 0xfffffffe) | value;
			}
		}
		/// <summary>
		/// Bit 1 of CONTROL; exception entry reads it to choose the EXC_RETURN value, and exception
		/// return sets it from that value.
		/// </summary>
		protected uint SPSEL {
			get {
				return (CONTROL & 0x2) >> 1;
			}
			set {
				CONTROL = (CONTROL & 0xfffffffd) | (value << 1);
			}
		}
		protected uint FPCA {
			get {
				return (CONTROL & 0x4) >> 2;
			}
			set {
				CONTROL = (CONTROL & 0xfffffffb) | (value << 2);
			}
		}

		/// <summary>
		/// Run state shared with caller threads without locking: -1 runs freely, a positive number
		/// counts instructions left to step, 0 halts. IsRunning is true only for -1, so a core that
		/// is stepping reports false.
		/// </summary>
		int run = 0;
		public bool IsRunning {
			get {
				return run == -1;
			}
		}
		/// <summary>
		/// Set by Suspend and consumed by the loop after the instruction of its current pass, which
		/// then clears it.
		/// </summary>
		bool suspend = false;
		bool shutdown = false;
		/// <summary>
		/// Starts true so the worker's first pass performs a reset, loading SP and PC from flash
		/// before any instruction runs.
		/// </summary>
		bool reset = true;
		/// <summary>
		/// Pending exceptions, kept sorted by ascending priority so index 0 is the next to take.
		/// Caller threads and the worker both use it, locking the list itself.
		/// </summary>
		List<PendingException> exceptions = new List<PendingException>();
	    /// <summary>
	    /// True only during the CpuStep that executes an IT instruction, so the end-of-step advance
	    /// leaves the newly loaded ITSTATE for the instruction that follows; CpuStep clears it
	    /// again before returning.
	    /// </summary>
	    bool startItBlock = false;
		CortexM4Mode mode = CortexM4Mode.Thread;
		/// <summary>
		/// Priorities of the handlers entered and not yet returned from, innermost on top. Entry
		/// pushes the taken exception's priority, EXC_RETURN pops it, and the top decides whether a
		/// pending exception may preempt.
		/// </summary>
		Stack<int> currentExceptionPriority = new Stack<int>();

		/// <summary>
		/// Both peripheral objects receive this core, and the peripheral region also receives the
		/// internal one. The memory map must exist before the loop runs, since every MemRead and
		/// MemWrite indexes it.
		/// </summary>
		public Stm32Cpu()
		{
            internalPeripherals = new InternalPeripheralMemory(this);
            peripherals = new PeripheralMemory(this, internalPeripherals);
            memoryMap = new IMemory[] { flash, sram, peripherals, new UnusedMemory(), new UnusedMemory(), new UnusedMemory(), new UnusedMemory(), internalPeripherals };

			programMem = flash.ProgramMemory;

			// Writes four bytes into the vector word at offset 4 and four more at offset 0x508;
			// the PC assignment below reads the word these first four bytes form.
			programMem[4] = 0x08;
			programMem[5] = 0x05;
			programMem[6] = 0x00;
			programMem[7] = 0x08;

			programMem[0x508] = 0x00;
			programMem[0x509] = 0xf0;
			programMem[0x50a] = 0xf6;
			programMem[0x50b] = 0xf9;

			// This start value is temporary: reset starts true, so the worker's first pass reloads
			// SP and PC from flash words 0 and 4.
			PC = BitConverter.ToUInt32(programMem, 4);
		}

		/// <summary>
		/// Returns a copy, so a caller changing the array does not change flash.
		/// </summary>
		public byte[] GetProgramMemory()
		{
			byte[] copy = new byte[flash.ProgramMemory.Length];
			Array.Copy(flash.ProgramMemory, copy, flash.ProgramMemory.Length);
			return copy;
		}

		/// <summary>
		/// Copies exactly the flash size from bytes into flash. Extra bytes are ignored; an array
		/// shorter than flash makes Array.Copy throw ArgumentException before anything is copied.
		/// </summary>
		public void SetProgramMemory(byte[] bytes)
		{
			Array.Copy(bytes, flash.ProgramMemory, flash.ProgramMemory.Length);
		}

		/// <summary>
		/// regnum must be 0 to 15; other values throw IndexOutOfRangeException from the array.
		/// Setting register 15 moves the PC directly.
		/// </summary>
		public uint GetGpRegister(int regnum)
		{
			return R[regnum];
		}

		public void SetGpRegister(int regnum, uint val)
		{
			R[regnum] = val;
		}

		public uint GetLR()
		{
			return LR;
		}

		public void SetLR(uint value)
		{
			LR = value;
		}

		public uint GetSP()
		{
			return SP;
		}

		public void SetSP(uint value)
		{
			SP = value;
		}

		public uint GetPC()
		{
			return PC;
		}

		public void SetPC(uint value)
		{
			PC = value;
		}

		public uint GetxPSR()
		{
			return PSR;
		}

		public void SetxPSR(uint value)
		{
			PSR = value;
		}

		public uint GetPRIMASK()
		{
			return PRIMASK;
		}

		public void SetPRIMASK(uint value)
		{
			PRIMASK = value;
		}

		public uint GetBASEPRI()
		{
			return BASEPRI;
		}

		public void SetBASEPRI(uint value)
		{
			BASEPRI = value;
		}

		public uint GetFAULTMASK()
		{
			return FAULTMASK;
		}

		public void SetFAULTMASK(uint value)
		{
			FAULTMASK = value;
		}

		public uint GetCONTROL()
		{
			return CONTROL;
		}

		public void SetCONTROL(uint value)
		{
			CONTROL = value;
		}

		public uint GetMSP()
		{
			return SP;
		}

		public void SetMSP(uint value)
		{
			SP = value;
		}

		public uint GetPSP()
		{
			return SP;
		}

		public void SetPSP(uint value)
		{
			SP = value;
		}

		public double GetFpRegister(int regnum)
		{
			return 0d;
		}

		public void SetFpRegister(int regnum, double value)
		{
		}

		/// <summary>
		/// Reads one byte at a time through the memory map, so a block spanning regions is routed
		/// per byte. Any exception, including one from a region or from a length too large for an
		/// int array, makes it return null instead of a partial array; a length of 0 returns an
		/// empty array.
		/// </summary>
		public byte[] ReadMemoryBlock(uint addr, uint length)
		{
			try
			{
				byte[] bytes = new byte[(int)length];
				for (int a = 0; a < length; a++)
					bytes[a] = MemReadByte(addr++);
				return bytes;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Writes whole words only: both the address and the data length must be multiples of 4,
		/// otherwise it throws before writing. Each group of four bytes becomes one
		/// BitConverter.ToUInt32 value. Example: 8 bytes at 0x20000000 make two writes, at
		/// 0x20000000 and 0x20000004; empty data writes nothing.
		/// </summary>
		public void WriteMemoryBlock(uint addr, byte[] data)
		{
			if ((addr & 3) != 0 || (data.Length & 3) != 0)
				throw new Exception("Not supported");
			int index = 0;
			while (index < data.Length)
			{
				MemWrite(BitConverter.ToUInt32(data, index), addr);
				addr += 4;
				index += 4;
			}
		}

		/// <summary>
		/// If the worker is not busy the wait ends at once and the reset stays pending for the
		/// loop's next pass. When the worker has taken it, run is 0, so the status below reports a
		/// halted core.
		/// </summary>
		public void Reset()
		{
			reset = true;
			// The loop takes the reset at the top of its next pass and halts the core, so a Run or
			// Step given before that would be lost: wait for it while the worker runs.
			while (reset && IsBusy && !shutdown)
				Thread.Sleep(1);
			ReportStatus(true, "CPU reset");
		}

		/// <summary>
		/// Erase and write go straight to FlashMemory without pausing the worker, then report with
		/// the gdb flag set.
		/// </summary>
		public void FlashErase(uint addr, uint length)
		{
			flash.Erase(addr, length);
			ReportStatus(true, "Flash erased at address " + addr.ToString("X8"));
		}

		public void FlashWrite(uint addr, byte[] data)
		{
			flash.Write(addr, data);
			ReportStatus(true, "Flash write at address " + addr.ToString("X8"));
		}

		/// <summary>
		/// Kind is stored so RemoveBreakpoint can match it; the loop only compares Address.
		/// </summary>
		public void SetBreakpoint(uint addr, int kind)
		{
			breakpoints.Add(new Breakpoint() { Address = addr, Kind = kind });
		}

		/// <summary>
		/// Removes every entry matching both address and kind, so duplicates added by SetBreakpoint
		/// go together; no match leaves the list unchanged.
		/// </summary>
		public void RemoveBreakpoint(uint addr, int kind)
		{
			breakpoints.RemoveAll(bp => bp.Address == addr && bp.Kind == kind);
		}

		/// <summary>
		/// The second event argument is whether run is nonzero at the moment of the call. Reports
		/// made on caller threads, such as Suspend's, therefore describe the state before the
		/// worker has acted on the request.
		/// </summary>
		protected void ReportStatus(bool gdb, string msg)
		{
			if (StatusChanged != null)
				StatusChanged(this, new CpuStatusEventArgs(gdb, run != 0, msg));
		}

		/// <summary>
		/// Only this mode takes pending exceptions: the loop's exception-entry check requires run
		/// == -1, so queued interrupts wait while the core is stepping.
		/// </summary>
		public void Run()
		{
			run = -1;
			internalPeripherals.SetSysTick();
			peripherals.Run();
			ReportStatus(true, "CPU execution resumed");
		}

		/// <summary>
		/// The loop decrements run once per executed instruction and raises the Stepped suspend
		/// event when it reaches zero. Step(0) leaves the core halted, and a breakpoint reached on
		/// the way ends stepping early by setting run to 0.
		/// </summary>
		public void Step(int num)
		{
			run = num;
			internalPeripherals.SetSysTick();
			ReportStatus(true, "CPU step " + num.ToString());
		}

		/// <summary>
		/// The flag is examined only on a pass that executes an instruction. Called while halted,
		/// it waits: the next Run or Step halts again after one instruction, unless a Reset clears
		/// it first.
		/// </summary>
		public void Suspend()
		{
			suspend = true;
			peripherals.Suspend();
			ReportStatus(true, "CPU execution suspended");
		}

		/// <summary>
		/// Only writes two internalPeripherals registers; run, suspend and the loop are left
		/// untouched.
		/// </summary>
		public void DebugSuspend()
		{
			internalPeripherals.DBGMCU_CR = 7;
			internalPeripherals.DEMCR = 1;
		}

		/// <summary>
		/// Exception numbers below 16 are system exceptions, so IRQ n is queued as exception n +
		/// 16; IRQ 5 becomes 21, whose vector the loop reads at VTOR + 84.
		/// </summary>
		public void Interrupt(int irqnum)
		{
			internalPeripherals.SetIntPending(irqnum);
			QueueException(irqnum + 16);
		}

		/// <summary>
		/// System exceptions get fixed priorities or ones read from the SHPR registers; external
		/// ones ask internalPeripherals. Numbers 1 to 3 get -3, -2 and -1, so they sort ahead of
		/// every configurable priority 0 to 15, and any other number below 16 not listed gets 0.
		/// </summary>
		public void QueueException(int exno)
		{
			int priority = 0;
			if (exno < 16)
			{
				switch (exno)
				{
					case 1:
						priority = -3;
						break;
					case 2:
						priority = -2;
						break;
					case 3:
						priority = -1;
						break;
					case 4:
						// Each case takes one four-bit field: exception 4 bits 7 to 4 of SHPR1, 5
						// bits 15 to 12, 6 bits 23 to 20, then 11 bits 31 to 28 of SHPR2, 14 and
						// 15 bits 23 to 20 and 31 to 28 of SHPR3.
						priority = (int)(internalPeripherals.SHPR1 >> 4) & 0xf;
						break;
					case 5:
						priority = (int)(internalPeripherals.SHPR1 >> 12) & 0xf;
						break;
					case 6:
						priority = (int)(internalPeripherals.SHPR1 >> 20) & 0xf;
						break;
					case 11:
						priority = (int)(internalPeripherals.SHPR2 >> 28) & 0xf;
						break;
					case 14:
						priority = (int)(internalPeripherals.SHPR3 >> 20) & 0xf;
						break;
					case 15:
						priority = (int)(internalPeripherals.SHPR3 >> 28) & 0xf;
						break;
				}
			}
			else
			{
				priority = internalPeripherals.GetIntPriority(exno - 16);
			}

			// Locked because caller threads through Interrupt and the worker through CpuStep
			// faults and bad EXC_RETURN values both queue here while the loop reads and removes
			// entries.
			lock (exceptions)
			{
				foreach (PendingException pending in exceptions)
				{
					// An exception already pending is not queued twice, and its stored priority is
					// kept even if the new lookup differs.
					if (pending.ExceptionNo == exno)
						return;
				}
				exceptions.Add(new PendingException() { ExceptionNo = exno, Priority = priority });
				// List.Sort is not stable, so entries of equal priority may change their relative
				// order on each insert.
				exceptions.Sort((e1, e2) => e1.Priority.CompareTo(e2.Priority));
			}
		}

		/// <summary>
		/// Writes each loadable segment of the ELF file into flash at its physical address, then
		/// resets the core.
		/// </summary>
		public void LoadElf(string fileName)
		{
			// Load<uint> reads the file as a 32-bit ELF image; the reader is disposed once the
			// segments are copied.
			using (var elf = ELFReader.Load<uint>(fileName))
			{
				foreach (var segment in elf.Segments)
				{
					// Only loadable segments with file bytes are written, at their physical
					// addresses; segments with no file data are skipped, and SRAM is not touched
					// here.
					if (segment.Type == SegmentType.Load && segment.FileSize > 0)
						flash.Write(segment.PhysicalAddress, segment.GetFileContents());
				}
			}
			// Resetting afterwards reloads SP and PC from the freshly written vector words; Reset
			// waits for the worker to apply it when the worker is running.
			Reset();
		}

		/// <summary>
		/// The loop exits at the top of its next pass; setting shutdown also ends the wait inside
		/// Reset.
		/// </summary>
		public void Kill()
		{
			shutdown = true;
			peripherals.Kill();
		}

		/// <summary>
		/// Each pass does exactly one of three things: apply a pending reset, sleep while halted,
		/// or execute, which covers exception entry or one instruction, then exception return, then
		/// the suspend, breakpoint and step checks.
		/// </summary>
		protected override void OnDoWork(DoWorkEventArgs e)
		{
			// Calls the base handler first so any DoWork subscribers run before the loop takes
			// over this thread.
			base.OnDoWork(e);

			while (!shutdown)
			{
				try
				{
					// Handled at the top of an iteration, so a Reset from another thread never
					// lands in the middle of an instruction. The core comes out halted (run = 0),
					// with SP from flash word 0 and PC from flash word 4 less its Thumb bit.
					if (reset)
					{
						run = 0;
						internalPeripherals.Reset();
						peripherals.Reset();
						sram.Reset();
						exceptions.Clear();
						currentExceptionPriority.Clear();
						startItBlock = false;
						reset = false;
						suspend = false;
						mode = CortexM4Mode.Thread;

						// R0 to R12 are cleared; R13 to R15 are loaded just below.
						for (int a = 0; a < 13; ++a)
							R[a] = 0;
						// All ones lies inside the EXC_RETURN range checked after each step, so a
						// return through this LR reaches that check's default case.
						LR = 0xffffffff;
						SP = BitConverter.ToUInt32(programMem, 0);
						// Bit 0 of the reset vector is the Thumb bit and is cleared so the fetch
						// reads an even address. Example: a vector of 0x08000509 starts execution
						// at 0x08000508.
						PC = BitConverter.ToUInt32(programMem, 4) & 0xFFFFFFFE;
						ISR_NUMBER = 0;
						// The core always runs in Thumb state; flags, IT state and masks start
						// cleared, and CONTROL 0 makes SPSEL 0.
						T = 1;
						flagN = 0;
						flagQ = 0;
						flagC = 0;
						flagV = 0;
						flagZ = 0;
						ITSTATE = 0;
						BASEPRI = 0;
						PRIMASK = 0;
						FAULTMASK = 0;
						CONTROL = 0;
					}
					else if (run == 0)
					{
						// While halted the loop polls every 10 ms, so a Run, Step, Reset or Kill
						// is picked up within about that delay.
						Thread.Sleep(10);
					}
					else
					{
						// Set when this pass enters an exception, so the handler's first
						// instruction runs on the next pass instead of this one.
						bool skipStep = false;
						// Exceptions are taken only while running freely; while stepping or halted
						// they stay queued.
						if (run == -1 && !startItBlock)
						{
							lock (exceptions)
							{
								if (exceptions.Count > 0)
								{
									// Repairs an inconsistent priority stack before the comparison
									// below: Handler mode needs a top to compare against, so 15 is
									// pushed, and Thread mode must have no active handlers, so the
									// stack is emptied. Both cases are reported as warnings.
									if (mode == CortexM4Mode.Handler && currentExceptionPriority.Count == 0)
									{
										ReportStatus(false, "Warning - NVIC priority stack problem. Stack is empty but shouldn't be.");
										currentExceptionPriority.Push(15);
									}
										
									if (mode == CortexM4Mode.Thread && currentExceptionPriority.Count > 0)
									{
										ReportStatus(false, "Warning - NVIC priority stack problem. Stack should be empty but it isn't.");
										currentExceptionPriority.Clear();
									}
									// Thread mode always takes the most urgent pending exception;
									// in Handler mode only a numerically lower priority preempts.
									// Example: a handler at 4 is preempted by a pending 2 or by
									// exception 3 at -1, but another pending 4 waits until the
									// handler returns.
									if (mode == CortexM4Mode.Thread || currentExceptionPriority.Peek() > exceptions[0].Priority)
									{
										// stacking
										currentExceptionPriority.Push(exceptions[0].Priority);
										// Stacks eight words, PSR first, so R0 ends at the new SP
										// and PSR 28 bytes above it. Example: SP 0x20001000
										// becomes 0x20000FE0, with R0 there and PSR at 0x20000FFC.
										// The unstacking below pops in exactly the reverse order,
										// so the two must change together.
										Push(PSR);
										Push(PC);
										Push(LR);
										Push(R[12]);
										Push(R[3]);
										Push(R[2]);
										Push(R[1]);
										Push(R[0]);

										// The new LR is an EXC_RETURN value the exit switch below
										// recognises: 0xFFFFFFFD from Thread mode with CONTROL bit
										// 1 set, 0xFFFFFFF9 from Thread mode otherwise, and
										// 0xFFFFFFF1 when nesting from Handler mode.
										switch (mode)
										{
											case CortexM4Mode.Thread:
												if ((CONTROL & 0x2) == 0x2)
													LR = 0xfffffffd;
												else
													LR = 0xfffffff9;
												break;
											case CortexM4Mode.Handler:
												LR = 0xFFFFFFF1;
												break;
										}

										// The handler starts outside any IT block; the interrupted
										// block's state is already saved in the stacked PSR.
										ITSTATE = 0;
										ISR_NUMBER = (uint)exceptions[0].ExceptionNo;
										// Vector table entries are 4 bytes, read through the
										// memory map at VTOR + 4 * number. Example: exception 15
										// reads VTOR + 0x3C. Bit 0 of the vector is cleared later
										// in this pass.
										PC = MemReadWord(internalPeripherals.VTOR + (uint)(exceptions[0].ExceptionNo << 2));
										mode = CortexM4Mode.Handler;
										// Removed under the same lock as the read, so a concurrent
										// QueueException cannot shift index 0 between use and
										// removal.
										exceptions.RemoveAt(0);

										skipStep = true;
									}
								}
							}
						}

						if (!skipStep)
						{
							CpuStep();
						}

						// An address from 0xFFFFFFE0 upward in PC means a handler returned with an
						// EXC_RETURN value, through BX, POP or a load into PC.
						if ((PC & 0xFFFFFFE0) == 0xFFFFFFE0)
						{
							// exception exit

							switch (PC)
							{
								// 0xFFFFFFF1 returns to an outer handler, 0xFFFFFFF9 to Thread
								// mode with SPSEL 0, and 0xFFFFFFFD to Thread mode with SPSEL 1.
								case 0xFFFFFFF1:
									mode = CortexM4Mode.Handler;
									SPSEL = 0;
									break;
								case 0xFFFFFFF9:
									mode = CortexM4Mode.Thread;
									SPSEL = 0;
									break;
								case 0xFFFFFFFD:
									mode = CortexM4Mode.Thread;
									SPSEL = 1;
									break;
								// Any other value in the range queues exception 3 and is reported;
								// the frame is still popped below.
								default:
									QueueException(3);
									ReportStatus(false, "Invalid EXC_RETURN " + PC.ToString("X8"));
									break;
							}

							// Pops R0 first and PSR last, the reverse of the stacking order, so
							// PSR restores the interrupted flags, IT state and ISR_NUMBER while PC
							// resumes the interrupted code.
							R[0] = Pop();
							R[1] = Pop();
							R[2] = Pop();
							R[3] = Pop();
							R[12] = Pop();
							LR = Pop();
							PC = Pop();
							PSR = Pop();

							// Ends the returning handler's priority; an empty stack here is only
							// reported.
							if (currentExceptionPriority.Count > 0)
								currentExceptionPriority.Pop();
							else
								ReportStatus(false, "Warning - NVIC priority stack problem. Trying to pop from empty stack.");
						}
						// BX, BLX returns and POP or loads into PC carry the Thumb bit in bit 0,
						// and the fetch uses PC as a byte address, so bit 0 is cleared on every
						// executing pass. Example: 0x08000509 becomes 0x08000508.
						PC &= 0xFFFFFFFE;

						// A suspend takes effect here, after the instruction of this pass;
						// breakpoints and step counting are skipped on that pass.
						if (suspend)
						{
							run = 0;
							internalPeripherals.SetSysTick();
							suspend = false;
							if (CpuSuspended != null)
								CpuSuspended(this, new SuspendEventArgs(SuspendType.Suspended));
							ReportStatus(true, "CPU suspended at " + PC.ToString("X8"));
						}
						else
						{
							// The loop walks a ToArray copy so breakpoints added or removed by
							// callers do not alter the list being enumerated. PC here is the next
							// instruction, so the core halts before executing an instruction at a
							// breakpoint; resuming then executes it, since the next check comes
							// only after a step. Duplicate entries raise the event once each.
							Breakpoint[] bps = breakpoints.ToArray();
							foreach (var bp in bps)
							{
								if (PC == bp.Address)
								{
									run = 0;
									internalPeripherals.SetSysTick();
									if (CpuSuspended != null)
										CpuSuspended(this, new SuspendEventArgs(SuspendType.BreakPoint));
									ReportStatus(true, "Breakpoint reached at " + PC.ToString("X8"));
								}
							}

							// Stepping counts one per executing pass; a breakpoint hit above has
							// already set run to 0, so the count and the Stepped event are skipped
							// then.
							if (run > 0)
							{
								// step
								--run;
								if (run == 0)
								{
									internalPeripherals.SetSysTick();
									if (CpuSuspended != null)
										CpuSuspended(this, new SuspendEventArgs(SuspendType.Stepped));
									ReportStatus(true, "CPU stepped to " + PC.ToString("X8"));
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					// Any failure outside CpuStep's own handlers halts the core and reports it,
					// but the loop keeps running so a later Run, Step or Reset still works.
					run = 0;
					internalPeripherals.SetSysTick();
					ReportStatus(false, "Internal error occured: " + ex.ToString());
					if (CpuSuspended != null)
						CpuSuspended(this, new SuspendEventArgs(SuspendType.Suspended));
				}
			}
		}

		/// <summary>
		/// Executes one instruction at PC. PC advances past each halfword as it is fetched, so
		/// during decoding it is the instruction address plus 2 or 4, which branch and literal
		/// offsets rely on. Memory range errors, undecodable encodings and division by zero queue
		/// exception 3 and continue; any other exception halts the core. Finally the IT state moves
		/// on to the next instruction.
		/// </summary>
		private void CpuStep()
		{
			// PC moves during decoding, so this copy is the address the fault messages report.
			uint PC_Old = PC;
			try
			{
				// Scratch locals shared by all decoders below; each branch sets the ones it uses
				// before reading them.
				uint Rd, Rn, Rm, Ra, Rt, Rt2, opcode, op, op2, imm, imm2, imm3, imm5, imm8, i, setFlags, type, shiftN, shifted, carry, c, temp, hi, lo;
				uint address, writebackAddress, offset, regSelect, lsb, field, mask, rotation, cond, S, RdLo, RdHi;
				ulong result;
				long signedResult;
				bool writeback;
				int s0, s1, s2, s3;
				uint u0, u1, u2, u3;
				Tuple<SRType, uint> decodedShift;
				Tuple<uint, uint> shiftOut;
				Tuple<uint, bool> sat0, sat1, sat2, sat3;

				// Fetch indexes the flash array by PC's low 25 bits, not through the memory map.
				// Example: PC 0x08000508 reads offset 0x508. An index at or past the array's end
				// makes BitConverter throw ArgumentOutOfRangeException, which becomes exception 3.
				uint hw1 = BitConverter.ToUInt16(programMem, (int)PC & 0x01ffffff);
				// Advancing before decoding makes PC + 2 the instruction address plus 4, the base
				// every 16-bit branch uses. Example: a B at 0x08000100 with offset 0x10 sees PC
				// 0x08000102 and lands at 0x08000102 + 0x10 + 2 = 0x08000114.
				PC += 2;

                // A first halfword whose top five bits are 11101, 11110 or 11111 starts a 32-bit
                // Thumb instruction, so every value below 0xE800 is a complete 16-bit instruction.
                if (hw1 < 0xE800)
                {
                    #region 16 bit instruction
                    uint instruction = hw1;

					// Inside an IT block a failed condition skips the instruction without changing
					// anything; most flag-setting forms below also leave flags alone inside a
					// block, while compares always set them.
					if (!IsInItBlock || ConditionPassed)
					{
						// add, subtract, move register
						if ((instruction & 0xE000) == 0)
						{
						    // Bits 12 and 11 pick LSL, LSR or ASR by immediate; the pattern 11 in
						    // those bits is the add and subtract group handled in the else branch.
						    if ((instruction & 0x1800) != 0x1800)
							{
                                // add, subtract, move - shifted register
							    Rm = (instruction & 0x38) >> 3;
							    Rd = instruction & 0x7;
							    imm5 = (instruction & 0x7C0) >> 6;
							    opcode = (instruction & 0x1800);

                                switch (opcode)
								{
								    case 0:
								        // LSL
								        if (imm5 == 0)
								        {
								            // LSL by 0 is a plain move: N and Z are set but C
								            // keeps its value.
								            R[Rd] = R[Rm];
								            if (!IsInItBlock)
								            {
								                bFlagZ = R[Rd] == 0;
								                flagN = (R[Rd] & 0x80000000) >> 31;
								            }
								        }
								        else
								        {
								            c = R[Rm];
								            R[Rd] = R[Rm] << (int)imm5;
								            if (!IsInItBlock)
								            {
								                // The carry is the last bit shifted out, bit 32 -
								                // imm5 of the original; since - binds tighter than
								                // <<, this shifts by imm5 - 1 and reads bit 31.
								                // Example: imm5 1 with 0x80000000 gives C 1.
								                flagC = (c << (int)imm5 - 1) >> 31;
								                bFlagZ = R[Rd] == 0;
								                flagN = (R[Rd] & 0x80000000) >> 31;
								            }
								        }
								        break;
								    case 0x800:
								        // LSR; imm5 0 shifts by 32
								        shiftOut = Shift_C(R[Rm], SRType.SRType_LSR, imm5 == 0 ? 32u : imm5, flagC);
								        R[Rd] = shiftOut.Item1;
								        if (!IsInItBlock)
								        {
								            flagC = shiftOut.Item2;
								            bFlagZ = R[Rd] == 0;
								            flagN = (R[Rd] & 0x80000000) >> 31;
								        }
								        break;
								    case 0x1000:
								        // ASR; imm5 0 shifts by 32
								        shiftOut = Shift_C(R[Rm], SRType.SRType_ASR, imm5 == 0 ? 32u : imm5, flagC);
								        R[Rd] = shiftOut.Item1;
								        if (!IsInItBlock)
								        {
								            flagC = shiftOut.Item2;
								            bFlagZ = R[Rd] == 0;
								            flagN = (R[Rd] & 0x80000000) >> 31;
								        }
								        break;
								}
							}
						    else
							{
							    // add, subtract - three operand register
								if ((instruction & 0x400) == 0)
								{
								    // 3 register
									opcode = instruction & 0x200;
									Rm = (instruction & 0x1C0) >> 6;
								    Rn = (instruction & 0x38) >> 3;
								    Rd = instruction & 0x7;

									if (opcode == 0)
									{
										// add register
										result = (ulong)R[Rn] + (ulong)R[Rm];
										// Sums are formed in 64 bits twice: unsigned for the carry
										// out of bit 32, and signed for overflow, set when the
										// signed sum does not fit an int. Example: 0x7FFFFFFF + 1
										// gives C 0 and V 1.
										signedResult = (long)(int)R[Rn] + (long)(int)R[Rm];
										R[Rd] = (uint)result;
										if (!IsInItBlock)
										{
											bFlagV = signedResult != (int)signedResult;
											flagC = (uint)(result >> 32 & 1);
											bFlagZ = R[Rd] == 0;
											flagN = (R[Rd] & 0x80000000) >> 31;
										}
									}
									else
									{
										// subtract register
										result = (ulong)R[Rn] - (ulong)R[Rm];
										signedResult = (long)(int)R[Rn] - (long)(int)R[Rm];
										R[Rd] = (uint)result;
										if (!IsInItBlock)
										{
											bFlagV = signedResult != (int)signedResult;
											// The ulong subtraction wraps when Rm exceeds Rn,
											// filling the upper 32 bits with ones, so the inverted
											// bit 32 gives carry as NOT borrow. Example: 5 - 3
											// gives C 1; 3 - 5 gives C 0.
											flagC = (uint)((~(result >> 32)) & 1);
											bFlagZ = R[Rd] == 0;
											flagN = (R[Rd] & 0x80000000) >> 31;
										}
									}
								}
							    else
							    {
									// 3 small immediate
									opcode = instruction & 0x200;
									// A three-bit immediate, so only 0 to 7 is added or
									// subtracted.
									imm = (instruction & 0x1C0) >> 6;
									Rn = (instruction & 0x38) >> 3;
									Rd = instruction & 0x7;

									if (opcode == 0)
									{
										// add immediate
										result = (ulong)R[Rn] + (ulong)imm;
										signedResult = (long)(int)R[Rn] + (long)(int)imm;
										R[Rd] = (uint)result;
										if (!IsInItBlock)
										{
											bFlagV = signedResult != (int)signedResult;
											flagC = (uint)(result >> 32 & 1);
											bFlagZ = R[Rd] == 0;
											flagN = (R[Rd] & 0x80000000) >> 31;
										}
									}
									else
									{
										// subtract immediate
										result = (ulong)R[Rn] - (ulong)imm;
										signedResult = (long)(int)R[Rn] - (long)(int)imm;
										R[Rd] = (uint)result;
										if (!IsInItBlock)
										{
											bFlagV = signedResult != (int)signedResult;
											flagC = (uint)((~(result >> 32)) & 1);
											bFlagZ = R[Rd] == 0;
											flagN = (R[Rd] & 0x80000000) >> 31;
										}
									}
							    }
							}
						}
						// single-register immediate-operand instructions
						else if ((instruction & 0xE000) == 0x2000)
						{
							// Bits 12 and 11 pick MOV, CMP, ADD or SUB with an 8-bit immediate on
							// one of R0 to R7.
							opcode = instruction & 0x1800;
			    			Rd = (instruction & 0x700) >> 8;
							imm = instruction & 0xFF;

							switch (opcode)
							{
								case 0x0:
									// mov
									R[Rd] = imm;
									if (!IsInItBlock)
									{
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
									break;
								case 0x0800:
									// cmp
						            result = (ulong)R[Rd] - (ulong)imm;
						            // CMP sets all four flags even inside an IT block and writes
						            // no register.
						            signedResult = (long)(int)R[Rd] - (long)(int)imm;
						            bFlagV = signedResult != (int)signedResult;
						            flagC = (uint)((~(result >> 32)) & 1);
						            bFlagZ = ((result & 0xFFFFFFFF) == 0);
						            flagN = (uint)(result & 0x80000000) >> 31;
									break;
								case 0x1000:
									// add
								    result = (ulong)R[Rd] + (ulong)imm;
								    signedResult = (long)(int)R[Rd] + (long)(int)imm;
									R[Rd] = (uint)result;
									if (!IsInItBlock)
									{
										bFlagV = signedResult != (int)signedResult;
										flagC = (uint)(result >> 32 & 1);
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
									break;
								case 0x1800:
									// sub
								    result = (ulong)R[Rd] - (ulong)imm;
								    signedResult = (long)(int)R[Rd] - (long)(int)imm;
									R[Rd] = (uint)result;
									if (!IsInItBlock)
									{
									    bFlagV = signedResult != (int)signedResult;
										flagC = (uint)((~(result >> 32)) & 1);
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
									break;
							}
						}
						// data-processing
						else if ((instruction & 0xFC00) == 0x4000)
						{
							// Bits 9 to 6 select one of sixteen two-register operations, each
							// using Rd as both first operand and destination.
							opcode = (instruction & 0x3C0) >> 6;
							Rm = (instruction & 0x38) >> 3;
							Rd = instruction & 0x7;
							switch (opcode)
							{
								case 0:
									// AND reg
									R[Rd] = R[Rd] & R[Rm];
									if (!IsInItBlock)
									{
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
									break;
								case 1:
									// EOR reg
									R[Rd] = R[Rd] ^ R[Rm];
									if (!IsInItBlock)
									{
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
									break;
								// Register-specified shifts use only the bottom byte of Rm, so
								// amounts run 0 to 255; Shift_C returns the value and carry
								// unchanged for 0.
								case 2:
									// LSL reg
									shiftOut = Shift_C(R[Rd], SRType.SRType_LSL, R[Rm] & 0xFF, flagC);
									R[Rd] = shiftOut.Item1;
									if (!IsInItBlock)
									{
										flagC = shiftOut.Item2;
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
									break;
								case 3:
									// LSR reg
									shiftOut = Shift_C(R[Rd], SRType.SRType_LSR, R[Rm] & 0xFF, flagC);
									R[Rd] = shiftOut.Item1;
									if (!IsInItBlock)
									{
										flagC = shiftOut.Item2;
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
									break;
								case 4:
									// ASR reg
									shiftOut = Shift_C(R[Rd], SRType.SRType_ASR, R[Rm] & 0xFF, flagC);
									R[Rd] = shiftOut.Item1;
									if (!IsInItBlock)
									{
										flagC = shiftOut.Item2;
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
									break;
								case 5:
									// ADC reg
									result = (ulong)R[Rd] + (ulong)R[Rm] + flagC;
									// flagC, 0 or 1, is added into both sums, so the incoming
									// carry takes part in both the carry and overflow results.
									signedResult = (long)(int)R[Rd] + (long)(int)R[Rm] + flagC;
									R[Rd] = (uint)result;

									if (!IsInItBlock)
									{
										bFlagV = signedResult != (int)signedResult;
										flagC = (uint)(result >> 32 & 1);
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
									break;
								case 6:
									// SBC reg
									result = (ulong)R[Rd] - (ulong)R[Rm] - (1 - flagC);
									// Subtracting 1 - flagC applies a borrow exactly when C is
									// clear; the flags then follow the subtraction rules above.
									signedResult = (long)(int)R[Rd] - (long)(int)R[Rm] - (1 - flagC);
									R[Rd] = (uint)result;
									if (!IsInItBlock)
									{
										bFlagV = signedResult != (int)signedResult;
										flagC = (uint)((~(result >> 32)) & 1);
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
									break;
								case 7:
									// ROR reg
									shiftOut = Shift_C(R[Rd], SRType.SRType_ROR, R[Rm] & 0xFF, flagC);
									R[Rd] = shiftOut.Item1;
									if (!IsInItBlock)
									{
										flagC = shiftOut.Item2;
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
									break;
								case 8:
									// TST reg
									temp = R[Rd] & R[Rm];
									bFlagZ = temp == 0;
									break;
								case 9:
									// RSB 
									result = 0ul - R[Rm];
									// Negation as 0 - Rm: Rm 1 gives 0xFFFFFFFF with C 0, and Rm 0
									// gives 0 with C 1.
									signedResult = 0L - (int)R[Rm];
									R[Rd] = (uint)result;
									if (!IsInItBlock)
									{
										bFlagV = signedResult != (int)signedResult;
										flagC = (uint)((~(result >> 32)) & 1);
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
									break;
								case 10:
									// CMP reg
									result = (ulong)R[Rd] - (ulong)R[Rm];
									signedResult = (long)(int)R[Rd] - (long)(int)R[Rm];
									bFlagV = signedResult != (int)signedResult;
									flagC = (uint)((~(result >> 32)) & 1);
									bFlagZ = ((result & 0xFFFFFFFF) == 0);
									flagN = (uint)(result & 0x80000000) >> 31;
									break;
								case 11:
									// CMN
									result = (ulong)R[Rd] + (ulong)R[Rm];
									signedResult = (long)(int)R[Rd] + (long)(int)R[Rm];
									bFlagV = signedResult != (int)signedResult;
									flagC = (uint)(result >> 32 & 1);
									bFlagZ = ((result & 0xFFFFFFFF) == 0);
									flagN = (uint)(result & 0x80000000) >> 31;
									break;
								case 12:
									// ORR reg
									R[Rd] = R[Rd] | R[Rm];
									if (!IsInItBlock)
									{
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
									break;
								case 13:
									// MUL reg
									R[Rd] = R[Rd] * R[Rm];
									if (!IsInItBlock)
									{
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
									break;
								case 14:
									// BIC reg
									R[Rd] = R[Rd] & ~R[Rm];
									if (!IsInItBlock)
									{
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
									break;
								case 15:
									// MVN reg
									R[Rd] = ~R[Rm];
									if (!IsInItBlock)
									{
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
									break;
							}
						}
						// special data instructions and branch and exchange
						else if ((instruction & 0xFC00) == 0x4400)
						{
							// Values 0 to 2 in bits 9 and 8 are ADD, CMP and MOV on any of R0 to
							// R15; 3 is BX and BLX.
							if ((instruction & 0x300) != 0x300)
							{
								// add, compare, move
								opcode = (instruction & 0x300) >> 8;
								Rm = (instruction & 0x78) >> 3;
								Rd = instruction & 0x7;
								// Bit 7 moved down to bit 3 extends Rd to a high register.
								// Example: 0x4485 gives Rm 0, Rd 5 and c 8, so it adds R0 to R13.
								c = (instruction & 0x80) >> 4;

								switch (opcode)
								{
									case 0:
										// add
										result = (ulong)R[c | Rd] + (ulong)R[Rm];
										// This form never sets flags.
										R[c | Rd] = (uint)result;
										break;
									case 1:
										// cmp
										result = (ulong)R[c | Rd] - (ulong)R[Rm];
										signedResult = (long)(int)R[c | Rd] - (long)(int)R[Rm];
										bFlagV = signedResult != (int)signedResult;
										flagC = (uint)((~(result >> 32)) & 1);
										bFlagZ = ((result & 0xFFFFFFFF) == 0);
										flagN = (uint)(result & 0x80000000) >> 31;
										break;
									case 2:
										// mov
										R[c | Rd] = R[Rm];
										break;
								}
							}
							else
							{
								// Branch and exchange
								c = (instruction & 0x80);
								Rm = (instruction & 0x78) >> 3;
								// Bit 7 selects BLX, which saves the return address: PC is already
								// past this 2-byte instruction, and + 1 sets the Thumb bit.
								if (c != 0)
									LR = PC + 1;
								// Rm may hold an odd address or an EXC_RETURN value; the loop
								// handles both after this step.
								PC = R[Rm];
							}
						}
						// load from literal pool
						else if ((instruction & 0xF800) == 0x4800)
						{
							Rd = (instruction & 0x700) >> 8;
							imm = (instruction & 0xFF);
							// The literal base is the instruction address plus 4 rounded down to a
							// multiple of 4, and the word is read from flash directly. Example: an
							// instruction at 0x08000102 sees PC 0x08000104, so the base is
							// 0x08000104 and imm 1 reads 0x08000108.
							R[Rd] = (flash.MemReadWord(((PC + 2) & 0xFFFFFFFC) + (imm << 2)));
						}
						// load/store register offset
						else if ((instruction & 0xF000) == 0x5000)
						{
							// Bits 11 to 9 pick the access, whose address is always R[Rn] + R[Rm].
							opcode = (instruction & 0xE00) >> 9;
							Rm = (instruction & 0x1C0) >> 6;
							Rn = (instruction & 0x38) >> 3;
							Rd = instruction & 0x7;

							switch (opcode)
							{
								case 0:
									// STR
									MemWrite(R[Rd], R[Rn] + R[Rm]);
									break;
								case 1:
									// STRH
									MemWrite((UInt16)R[Rd], R[Rn] + R[Rm]);
									break;
								case 2:
									// STRB
									MemWrite((byte)R[Rd], R[Rn] + R[Rm]);
									break;
								// Signed loads cast to sbyte or Int16 before widening, so the sign
								// bit fills the upper bits. Example: byte 0x80 loads as
								// 0xFFFFFF80.
								case 3:
									// LDRSB
									R[Rd] = (uint)(sbyte)MemReadByte(R[Rn] + R[Rm]);
									break;
								case 4:
									// LDR
									R[Rd] = MemReadWord(R[Rn] + R[Rm]);
									break;
								case 5:
									// LDRH
									R[Rd] = (MemReadHalfWord(R[Rn] + R[Rm]));
									break;
								case 6:
									// LDRB
								    R[Rd] = (MemReadByte(R[Rn] + R[Rm]));
									break;
								case 7:
									// LDRSH
									R[Rd] = (uint)(Int16)MemReadHalfWord(R[Rn] + R[Rm]);
									break;
							}
						}
						// load/store single general register immediate offset
						else if ((instruction & 0xE000) == 0x6000)
						{
							opcode = (instruction & 0x1800) >> 11;
							Rn = (instruction & 0x38) >> 3;
							Rd = instruction & 0x7;
							// The 5-bit offset is scaled by 4 for word accesses only; byte
							// accesses use it as is. Example: imm5 3 is offset 12 for LDR and 3
							// for LDRB.
							imm = (instruction & 0x7C0) >> 6;
							switch (opcode)
							{
								case 0:
									// STR
									imm <<= 2;
									MemWrite(R[Rd], R[Rn] + imm);
									break;
								case 1:
									// LDR
									imm <<= 2;
									R[Rd] = MemReadWord(R[Rn] + imm);
									break;
								case 2:
									// STRB
									MemWrite((byte)R[Rd], R[Rn] + imm);
									break;
								case 3:
									// LDRB
									R[Rd] = MemReadByte(R[Rn] + imm);
									break;
							}
						}
						// load/store halfword general register immediate offset
						else if ((instruction & 0xF000) == 0x8000)
						{
							opcode = instruction & 0x800;
							Rn = (instruction & 0x38) >> 3;
							Rd = instruction & 0x7;
							// Taking bits 10 to 6 and shifting by 5 rather than 6 scales imm5 by 2
							// for halfwords. Example: imm5 3 gives offset 6.
							imm = (instruction & 0x7C0) >> 5;
							if (opcode == 0)
							{
								// STRH
								MemWrite((UInt16)R[Rd], R[Rn] + imm);
							}
							else
							{
								// LDRH
								R[Rd] = (MemReadHalfWord(R[Rn] + imm));
							}
						}
						// load/store single general register stack-based immediate offset
						else if ((instruction & 0xF000) == 0x9000)
						{
							opcode = instruction & 0x800;
							Rd = (instruction & 0x700) >> 8;
							// The 8-bit offset is scaled by 4, reaching SP + 1020.
							imm = (instruction & 0xFF) << 2;
							if (opcode == 0)
							{
								// STR
								MemWrite(R[Rd], SP + imm);
							}
							else
							{
								// LDR
								R[Rd] = (MemReadWord(SP + imm));
							}
						}
						// move PC relative
						else if ((instruction & 0xF000) == 0xA000)
						{
							opcode = instruction & 0x800;
							Rd = (instruction & 0x700) >> 8;
							// Also scaled by 4; ADR uses the same aligned PC base as the literal
							// load above.
							imm = (instruction & 0xFF) << 2;
							if (opcode == 0)
							{
								// ADR
								R[Rd] = ((PC + 2) & 0xFFFFFFFC) + imm;
							}
							else
							{
								// ADD rd sp
								R[Rd] = SP + imm;
							}
						}
						// miscellaneous
						else if ((instruction & 0xF000) == 0xB000)
						{
							// ADD sp
							if ((instruction & 0xF00) == 0)
							{
								opcode = instruction & 0x80;
								// Seven bits scaled by 4, with bit 7 choosing subtraction.
								// Example: 0xB082 subtracts 8 from SP.
								imm = (instruction & 0x7F) << 2;
								if (opcode != 0)
									SP -= imm;
								else
									SP += imm;
							}
							// extend
							else if ((instruction & 0xF00) == 0x200)
							{
								opcode = (instruction & 0xC0) >> 6;
								Rm = (instruction & 0x38) >> 3;
								Rd = instruction & 0x7;
								// Each cast truncates to the low byte or halfword, and the signed
								// casts then sign-extend when widening back to uint.
								switch (opcode)
								{
									case 0:
										// SXTH
										R[Rd] = (uint)(short)R[Rm];
										break;
									case 1:
										// SXTB
										R[Rd] = (uint)(sbyte)R[Rm];
										break;
									case 2:
										// UXTH
										R[Rd] = (ushort)R[Rm];
										break;
									case 3:
										// UXTB
										R[Rd] = (byte)R[Rm];
										break;
								}
							}
							// compare and branch on zero
							else if ((instruction & 0x500) == 0x100)
							{
								opcode = instruction & 0x800;
								// Bit 9 moves to bit 6 and bits 7 to 3 to bits 5 to 1, giving an
								// even forward offset of 0 to 126. PC + imm + 2 is the instruction
								// address plus 4 plus that offset.
								imm = ((instruction & 0x200) >> 3) + ((instruction & 0xF8) >> 2);
								Rn = instruction & 0x7;
								if (opcode == 0)
								{
									// CBZ
									if (R[Rn] == 0)
										PC += imm + 2;
								}
								else
								{
									// CBNZ
									if (R[Rn] != 0)
										PC += imm + 2;
								}
							}
							// push pop
							else if ((instruction & 0x600) == 0x400)
							{

								opcode = instruction & 0x800;
								// PUSH stores LR first and R0 last, so the lowest register lands
								// at the lowest address. Example: PUSH {R4, LR} with SP 0x20001000
								// puts LR at 0x20000FFC and R4 at 0x20000FF8. POP reads in the
								// opposite order, R0 first and PC last.
								if (opcode == 0)
								{
									// PUSH
									if ((instruction & 0x100) != 0)
										Push(LR);
									if ((instruction & 0x80) != 0)
										Push(R[7]);
									if ((instruction & 0x40) != 0)
										Push(R[6]);
									if ((instruction & 0x20) != 0)
										Push(R[5]);
									if ((instruction & 0x10) != 0)
										Push(R[4]);
									if ((instruction & 0x08) != 0)
										Push(R[3]);
									if ((instruction & 0x04) != 0)
										Push(R[2]);
									if ((instruction & 0x02) != 0)
										Push(R[1]);
									if ((instruction & 0x01) != 0)
										Push(R[0]);
								}
								else
								{
									// POP
									if ((instruction & 0x1) != 0)
										R[0] = Pop();
									if ((instruction & 0x2) != 0)
										R[1] = Pop();
									if ((instruction & 0x4) != 0)
										R[2] = Pop();
									if ((instruction & 0x8) != 0)
										R[3] = Pop();
									if ((instruction & 0x10) != 0)
										R[4] = Pop();
									if ((instruction & 0x20) != 0)
										R[5] = Pop();
									if ((instruction & 0x40) != 0)
										R[6] = Pop();
									if ((instruction & 0x80) != 0)
										R[7] = Pop();
									// A popped PC may carry the Thumb bit or be an EXC_RETURN
									// value; the loop deals with both after this step.
									if ((instruction & 0x100) != 0)
										PC = Pop();
								}
							}
							// reverse bytes
							else if ((instruction & 0xF00) == 0xA00)
							{
								opcode = (instruction & 0xC0) >> 6;
								Rd = instruction & 0x7;
								Rm = (instruction & 0x38) >> 3;

								// Opcode 0 reverses all four bytes, 1 swaps the bytes within each
								// halfword, 3 swaps the low halfword's bytes and sign-extends, and
								// 2 is rejected. Example with 0x11223344: 0x44332211, 0x22114433
								// and 0x00004433.
								if (opcode == 0)
								{
									byte[] bytes = BitConverter.GetBytes(R[Rm]);
									byte[] res = new byte[4];
									res[3] = bytes[0];
									res[2] = bytes[1];
									res[1] = bytes[2];
									res[0] = bytes[3];
									R[Rd] = BitConverter.ToUInt32(res, 0);
								}
								else if (opcode == 1)
								{
									byte[] bytes = BitConverter.GetBytes(R[Rm]);
									byte[] res = new byte[4];
									res[3] = bytes[2];
									res[2] = bytes[3];
									res[1] = bytes[0];
									res[0] = bytes[1];
									R[Rd] = BitConverter.ToUInt32(res, 0);
								}
								else if (opcode == 3)
								{
									byte[] bytes = BitConverter.GetBytes(R[Rm]);
									R[Rd] = (uint)(((sbyte)bytes[0] << 8) + bytes[1]);
								}
								else
									throw new InvalidInstructionException();
							}
							// if-then
							else if ((instruction & 0xF00) == 0xF00)
							{
								// A zero mask is a hint encoding and does nothing here; otherwise
								// the whole low byte becomes ITSTATE. Example: 0xBF08 sets
								// condition 0, equal, with mask 1000, a one-instruction block.
								if ((instruction & 0xFF) != 0)
								{
									ITSTATE = instruction & 0xFF;
									startItBlock = true;
								}
							}
						}
						// load/store multiple registers
						else if ((instruction & 0xF000) == 0xC000)
						{
							Rn = (instruction & 0x700) >> 8;
							regSelect = instruction & 0xFF;
							// STMIA always writes back; LDMIA only when the base register is not
							// in the list, as it then loads the base register.
							writeback = (instruction & 0x800) == 0 || (regSelect >> (int)Rn & 1) == 0;
							// Registers are visited from R0 upward, each taking the next word from
							// R[Rn].
							address = R[Rn];
							if ((instruction & 0x800) != 0)
							{
								// LDMIA
								for (int j = 0; j < 8; j++)
								{
									if ((regSelect & 0x1) == 1)
									{
										R[j] = MemReadWord(address);
										address += 4;
									}
									regSelect >>= 1;
								}
							}
							else
							{ // STMIA
								for (int j = 0; j < 8; ++j)
								{
									if ((regSelect & 0x1) == 1)
									{
										MemWrite(R[j], address);
										address += 4;
									}
									regSelect >>= 1;
								}
							}
							// The written-back base is R[Rn] plus 4 for each listed register.
							// Example: STMIA R0!, {R1, R2} with R0 0x20000000 leaves R0 at
							// 0x20000008.
							if (writeback)
								R[Rn] = address;
						}
						// conditional branch
						else if ((instruction & 0xF000) == 0xD000)
						{
							// A conditional branch inside an IT block is rejected, as is a
							// condition field of 0xF below.
							if (IsInItBlock)
								throw new InvalidInstructionException();
							if ((instruction & 0xF00) != 0xF00)
							{
								// conditional branch
								opcode = (instruction & 0xF00) >> 8;
								if (EvaluateCond(opcode))
								{
									// The 8-bit offset is doubled and sign-extended from bit 8,
									// giving -256 to 254. Example: 0xD0FE gives 0x1FC, then
									// 0xFFFFFFFC, so PC - 4 + 2 branches to the instruction
									// itself.
									imm = (instruction & 0xFF) << 1;
									if ((imm & 0x100) != 0)
										imm |= 0xFFFFFF00;
									PC += imm + 2;
								}
							}
							else
							{
								throw new InvalidInstructionException();
							}
						}
						// unconditional branch
						else if ((instruction & 0xF800) == 0xE000)
						{
							// The 11-bit offset is doubled and sign-extended from bit 11, reaching
							// -2048 to 2046. Example: 0xE7FE gives 0xFFC, then 0xFFFFFFFC, a
							// branch to itself.
							offset = (instruction & 0x7FF) << 1;

							if ((offset & 0x800) != 0)
								offset |= 0xFFFFF000;

							PC += offset + 2;
						}
					}
					#endregion
				}
				else
				{
					#region 32 bit instruction
					// The first halfword forms the top 16 bits. After the next increment PC is the
					// instruction address plus 4, the base for 32-bit branches and literal loads.
					uint instruction = (hw1 << 16) + BitConverter.ToUInt16(programMem, (int)PC & 0x01ffffff);
					PC += 2;

					if (!IsInItBlock || ConditionPassed)
					{
						// Prefix 11110 with bit 15 clear marks the data-processing immediate
						// groups: bit 25 clear selects modified immediates, and with bit 25 set,
						// bits 24, 22 and 20 choose plain binary immediate, move wide, or bit
						// field and saturate.
						if ((instruction & 0xF8008000) == 0xF0000000)
						{
							imm3 = (instruction & 0x7000) >> 12;
							Rd = (instruction & 0xf00) >> 8;
							if ((instruction & 0x02008000) == 0)
							{
                                #region Data processing (modified immediate)
                                i = (instruction & 0x04000000) >> 26;
                                op = (instruction & 0x01E00000) >> 21;
                                setFlags = (instruction & 0x00100000) >> 20;
                                Rn = (instruction & 0x000F0000) >> 16;
                                imm8 = instruction & 0xFF;
                                // i and imm3 form the top four bits that choose how imm8 is
                                // expanded. With S set, a rotated expansion writes the shifter
                                // carry to C here, before the operation; forms that compute their
                                // own carry then overwrite it.
                                imm = ThumbExpandImmWithC(imm3 + (i << 3), imm8, setFlags != 0);

								// Rd 15 with S set turns AND, EOR, ADD and SUB into the flag-only
								// TST, TEQ, CMN and CMP, and Rn 15 turns ORR and ORN into MOV and
								// MVN.
								if (op == 0 && Rd == 15 && setFlags == 1)
								{
									// TST immediate
									flagN = (R[Rn] & imm) >> 31;
									bFlagZ = (R[Rn] & imm) == 0;
									bFlagV = (R[Rn] >> 31 == imm >> 31) && !(R[Rn] >> 31 == (R[Rn] & imm) >> 31);
								}
								else if (op == 0)
								{
									// AND immediate
									R[Rd] = R[Rn] & imm;
									if (setFlags != 0)
									{
										flagN = R[Rd] >> 31;
										bFlagZ = R[Rd] == 0;
									}
								}
								else if (op == 1)
								{
									// BIC immediate
									R[Rd] = R[Rn] & ~imm;
									if (setFlags != 0)
									{
										flagN = R[Rd] >> 31;
										bFlagZ = R[Rd] == 0;
									}
								}
								else if (op == 2 && Rn == 15)
								{
									// MOV immediate
									R[Rd] = imm;
									if (setFlags != 0)
									{
										flagN = R[Rd] >> 31;
										bFlagZ = R[Rd] == 0;
									}
								}
								else if (op == 2)
								{
									// ORR immediate
									R[Rd] = R[Rn] | imm;
									if (setFlags != 0)
									{
										flagN = R[Rd] >> 31;
										bFlagZ = R[Rd] == 0;
									}
								}
								else if (op == 3 && Rn == 15)
								{
									// MVN immediate
									R[Rd] = ~imm;
									if (setFlags != 0)
									{
										flagN = R[Rd] >> 31;
										bFlagZ = R[Rd] == 0;
									}
								}
								else if (op == 3)
								{
									// ORN immediate
									R[Rd] = R[Rn] | ~imm;
									if (setFlags != 0)
									{
										flagN = R[Rd] >> 31;
										bFlagZ = R[Rd] == 0;
									}
								}
								else if (op == 4 && Rd != 15)
								{
									// EOR immediate
									R[Rd] = R[Rn] ^ imm;
									if (setFlags != 0)
									{
										flagN = R[Rd] >> 31;
										bFlagZ = R[Rd] == 0;
									}
								}
								else if (op == 4 && Rd == 15 && setFlags == 1)
								{
									// TEQ immediate
									flagN = (R[Rn] ^ imm) >> 31;
									bFlagZ = (R[Rn] ^ imm) == 0;
								}
								else if (op == 8 && Rd == 15 && setFlags == 1)
								{
									// CMN immediate
									result = (ulong)R[Rn] + (ulong)imm;
									signedResult = (long)(int)R[Rn] + (long)(int)imm;
									bFlagV = signedResult != (int)signedResult;
									flagC = (uint)(result >> 32 & 1);
									bFlagZ = ((result & 0xFFFFFFFF) == 0);
									flagN = (uint)(result & 0x80000000) >> 31;
								}
								else if (op == 8)
								{
									// ADD immediate
									result = (ulong)R[Rn] + (ulong)imm;
									signedResult = (long)(int)R[Rn] + (long)(int)imm;
									R[Rd] = (uint)result;
									if (setFlags != 0)
									{
										bFlagV = signedResult != (int)signedResult;
										flagC = (uint)(result >> 32 & 1);
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
								}
								else if (op == 10)
								{
									// ADC immediate
									result = (ulong)R[Rn] + (ulong)imm + flagC;
									signedResult = (long)(int)R[Rn] + (long)(int)imm + flagC;
									R[Rd] = (uint)result;
									if (setFlags != 0)
									{
										bFlagV = signedResult != (int)signedResult;
										flagC = (uint)(result >> 32 & 1);
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
								}
								else if (op == 11)
								{
									// SBC immediate
									result = (ulong)R[Rn] - (ulong)imm - (1 - flagC);
									signedResult = (long)(int)R[Rn] - (long)(int)imm - (1 - flagC);
									R[Rd] = (uint)result;
									if (setFlags != 0)
									{
										bFlagV = signedResult != (int)signedResult;
										flagC = (uint)((~(result >> 32)) & 1);
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
								}
								else if (op == 13 && Rd == 15 && setFlags == 1)
								{
									// CMP immediate
									result = (ulong)R[Rn] - (ulong)imm;
									signedResult = (long)(int)R[Rn] - (long)(int)imm;
									bFlagV = signedResult != (int)signedResult;
									flagC = (uint)((~(result >> 32)) & 1);
									bFlagZ = ((result & 0xFFFFFFFF) == 0);
									flagN = (uint)(result & 0x80000000) >> 31;
								}
								else if (op == 13)
								{
									// SUB immediate
									result = (ulong)R[Rn] - (ulong)imm;
									signedResult = (long)(int)R[Rn] - (long)(int)imm;
									R[Rd] = (uint)result;
									if (setFlags != 0)
									{
										bFlagV = signedResult != (int)signedResult;
										flagC = (uint)((~(result >> 32)) & 1);
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
								}
								else if (op == 14)
								{
									// RSB immediate
									result = (ulong)imm - (ulong)R[Rn];
									signedResult = (long)(int)imm - (long)(int)R[Rn];
									R[Rd] = (uint)result;
									if (!IsInItBlock)
									{
										bFlagV = signedResult != (int)signedResult;
										flagC = (uint)((~(result >> 32)) & 1);
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
								}
								else
									throw new InvalidInstructionException();
                                #endregion
							}
							else if ((instruction & 0x03400000) == 0x02000000)
							{
                                #region Data processing (plain binary immediate)
								i = (instruction & 0x04000000) >> 26;
								op = (instruction & 0x00800000) >> 23;
								op2 = (instruction & 0x00300000) >> 20;
								Rn = (instruction & 0x000F0000) >> 16;
								imm8 = instruction & 0xFF;
								// A plain 12-bit constant i:imm3:imm8, 0 to 4095, with no rotation
								// and no flag updates.
								imm = (i << 11) + (imm3 << 8) + imm8;
								if (op == 0 && op2 == 0)
								{
									// ADDW plain binary
									R[Rd] = R[Rn] + imm;
								}
								else if (op == 1 && op2 == 2)
								{
									// SUBW plain binary
									R[Rd] = R[Rn] - imm;
								}
								else if (op == 0 && op2 == 2)
								{
									// ADR -
									R[Rd] = PC - imm;
								}
								else if (op == 1 && op2 == 0)
								{
									// ADR +
									R[Rd] = PC + imm;
								}
								else
									throw new InvalidInstructionException();
                                #endregion
							}
							else if ((instruction & 0x03400000) == 0x02400000)
							{
                                #region Move wide immediate
                                i = (instruction & 0x04000000) >> 26;
                                op = (instruction & 0x00800000) >> 23;
                                op2 = (instruction & 0x00300000) >> 20;
                                uint imm4 = (instruction & 0x000F0000) >> 16;
                                imm8 = instruction & 0xFF;
                                // A 16-bit constant imm4:i:imm3:imm8. MOVT keeps Rd's low half and
                                // replaces the high half, so MOV #0x1234 followed by MOVT #0x5678
                                // leaves 0x56781234.
                                imm = (imm4 << 12) + (i << 11) + (imm3 << 8) + imm8;
								if (op == 1 && op2 == 0)
								{
									// MOVT
									R[Rd] = (R[Rd] & 0xFFFF) + (imm << 16);
								}
								else if (op == 0 && op2 == 0)
								{
									// MOV
									R[Rd] = imm;
								}
								else
									throw new InvalidInstructionException();
                                #endregion
							}
							else if ((instruction & 0x03100000) == 0x03000000)
							{
                                #region Bit field and saturate
								op = (instruction & 0x00E00000) >> 21;
								Rn = (instruction & 0xF0000) >> 16;
								imm2 = (instruction & 0xC0) >> 6;
								field = instruction & 0x1F;
								// lsb is imm3:imm2. field holds the most significant bit for BFC
								// and BFI, the width minus 1 for SBFX and UBFX, and the saturation
								// bit position for the saturating forms.
								lsb = (imm3 << 2) + imm2;
								if (op == 3 && Rn == 15)
								{
									// BFC
									if (field > lsb)
									{
										// Mask of bits lsb to field. Example: lsb 4 and field 7
										// give ((1 << 4) - 1) << 4 = 0xF0, clearing bits 7 to 4.
										mask = ((1u << (int)(field - lsb) + 1) - 1) << (int)lsb;
										R[Rd] = R[Rd] & ~mask;
									}
									else
										throw new InvalidInstructionException();
								}
								else if (op == 3)
								{
									// BFI
									if (Rn == 13)
										throw new InvalidInstructionException();
									if (field >= lsb)
									{
										// The low field - lsb + 1 bits of Rn are moved to lsb and
										// ORed into the cleared span, leaving Rd's other bits
										// unchanged.
										mask = (1u << (int)(field - lsb) + 1) - 1;
										R[Rd] = R[Rd] & ~(mask << (int)lsb);
										mask = (R[Rn] & mask) << (int)lsb;
										R[Rd] = R[Rd] | mask;
									}
									else
										throw new InvalidInstructionException();
								}
								else if (op == 2)
								{
									// SBFX
									mask = ((1u << (int)field + 1) - 1) << (int)lsb;
									R[Rd] = (R[Rn] & mask) >> (int)lsb;
									if ((R[Rd] >> (int)field) != 0)
										R[Rd] = R[Rd] | ~(mask >> (int)lsb);
								}
								else if (op == 0)
								{
									// SSAT
									temp = R[Rn] << (int)lsb;
									// Values outside the range set by field are replaced by a
									// bound and set Q; Q is cleared only by reset or by a write
									// through the PSR setter.
									if (!(Math.Abs((int)temp) < 1 << (int)field))
									{
										temp = (1u << (int)field) - 1;
										if ((R[Rn] & 0x80000000) != 0)
											temp = ~temp;
										bFlagQ = true;
									}
									R[Rd] = temp;
								}
								else if (op == 1)
								{
									if (lsb == 0)
									{
										// SSAT16
										hi = R[Rn] >> 16;
										if (!(Math.Abs((int)hi) < 1 << (int)field))
										{
											hi = (1u << (int)field) - 1;
											if ((R[Rn] & 0x80000000) != 0)
												hi = ~hi;
											bFlagQ = true;
										}
										lo = R[Rn] & 0xFFFF;
										if (!(Math.Abs((int)lo) < 1 << (int)field))
										{
											lo = (1u << (int)field) - 1;
											if ((R[Rn] & 0x8000) != 0)
												lo = ~lo;
											bFlagQ = true;
										}
										R[Rd] = (hi << 16) + (lo & 0xFFFF);
									}
									else
									{
										// SSAT with arithmetic shift right
										temp = (uint)((int)R[Rn] >> (int)lsb);
										if (!(Math.Abs((int)temp) < 1 << (int)field))
										{
											temp = (1u << (int)field) - 1;
											if ((R[Rn] & 0x80000000) != 0)
												temp = ~temp;
											bFlagQ = true;
										}
										R[Rd] = temp;
									}
								}
								else if (op == 6)
								{
									// UBFX
									mask = ((1u << (int)field + 1) - 1) << (int)lsb;
									R[Rd] = (R[Rn] & mask) >> (int)lsb;
								}
								else if (op == 4)
								{
									// USAT
									temp = R[Rn] << (int)lsb;
									if (!((long)temp < 1 << (int)field))
									{
										temp = (1u << (int)field) - 1;
										bFlagQ = true;
									}
									R[Rd] = temp;
								}
								else if (op == 5)
								{
									if (lsb == 0)
									{
										// USAT16
										hi = R[Rn] >> 16;
										if (!((long)hi < 1 << (int)field))
										{
											hi = (1u << (int)field) - 1;
											bFlagQ = true;
										}
										lo = R[Rn] & 0xFFFF;
										if (!((long)lo < 1 << (int)field))
										{
											lo = (1u << (int)field) - 1;
											bFlagQ = true;
										}
										R[Rd] = (hi << 16) + (lo & 0xFFFF);
									}
									else
									{
										// USAT with arithmetic shift right
										temp = (uint)((int)R[Rn] >> (int)lsb);
										if (!((long)temp < 1 << (int)field))
										{
											temp = (1u << (int)field) - 1;
											bFlagQ = true;
										}
										R[Rd] = temp;
									}
								}
								else
									throw new InvalidInstructionException();
                                #endregion
							}
							else
								throw new InvalidInstructionException();
						}
						else if ((instruction & 0xEE000000) == 0xEA000000)
						{
							Rn = (instruction & 0xF0000) >> 16;
							Rm = instruction & 0xF;
							// Bit 28 clear selects data processing with a shifted register;
							// otherwise bits 28, 24, 23, 15 to 12 and 7 pick the register shift,
							// extend, parallel and miscellaneous groups, and bits 28, 24 and 23
							// the multiply and long multiply groups.
							if ((instruction & 0x10000000) == 0)
							{
                                #region Data processing (shifted register)
								op = (instruction & 0x01E00000) >> 21;
								setFlags = (instruction & 0x00100000) >> 20;
								imm3 = (instruction & 0x7000) >> 12;
								Rd = (instruction & 0xF00) >> 8;
								imm2 = (instruction & 0xC0) >> 6;
								type = (instruction & 0x30) >> 4;
								if (op == 8 && Rd == 15)
								{
									// CMN register
									decodedShift = DecodeImmShift(type, (imm3 << 2) + imm2);
									// The shift amount is imm3:imm2 decoded with type; the compare
									// and arithmetic forms use only the shifted value, not the
									// shifter carry.
									shifted = Shift(R[Rm], decodedShift.Item1, decodedShift.Item2, flagC);
									result = (ulong)R[Rn] + (ulong)shifted;
									signedResult = (long)(int)R[Rn] + (long)(int)shifted;
									bFlagV = signedResult != (int)signedResult;
									flagC = (uint)(result >> 32 & 1);
									bFlagZ = (result & 0xFFFFFFFF) == 0;
									flagN = (uint)(result & 0x80000000) >> 31;
								}
								else if (op == 8)
								{
									// ADD register
									decodedShift = DecodeImmShift(type, (imm3 << 2) + imm2);
									shifted = Shift(R[Rm], decodedShift.Item1, decodedShift.Item2, flagC);
									result = (ulong)R[Rn] + (ulong)shifted;
									signedResult = (long)(int)R[Rn] + (long)(int)shifted;
									// An ADD to the PC writes it without touching flags; the loop
									// clears bit 0 afterwards.
									if (Rd == 15)
									{
										R[Rd] = (uint)result;
									}
									else
									{
										R[Rd] = (uint)result;
										if (setFlags != 0)
										{
											bFlagV = signedResult != (int)signedResult;
											flagC = (uint)(result >> 32 & 1);
											bFlagZ = R[Rd] == 0;
											flagN = (R[Rd] & 0x80000000) >> 31;
										}
									}
								}
								else if (op == 0 && Rd == 15 && setFlags == 1)
								{
									// TST register
									decodedShift = DecodeImmShift(type, (imm3 << 2) + imm2);
									// Logical operations take C from the shifter output rather
									// than from an addition.
									shiftOut = Shift_C(R[Rm], decodedShift.Item1, decodedShift.Item2, flagC);
									shifted = shiftOut.Item1;
									carry = shiftOut.Item2;
									temp = R[Rn] & shifted;
									flagC = carry;
									bFlagZ = temp == 0;
									flagN = (temp & 0x80000000) >> 31;
								}
								else if (op == 0)
								{
									// AND register
									decodedShift = DecodeImmShift(type, (imm3 << 2) + imm2);
									shiftOut = Shift_C(R[Rm], decodedShift.Item1, decodedShift.Item2, flagC);
									shifted = shiftOut.Item1;
									carry = shiftOut.Item2;
									R[Rd] = R[Rn] & shifted;
									if (setFlags != 0)
									{
										flagC = carry;
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
								}
								else if (op == 1)
								{
									// BIC register
									decodedShift = DecodeImmShift(type, (imm3 << 2) + imm2);
									shiftOut = Shift_C(R[Rm], decodedShift.Item1, decodedShift.Item2, flagC);
									shifted = shiftOut.Item1;
									carry = shiftOut.Item2;
									R[Rd] = R[Rn] & ~shifted;
									if (setFlags != 0)
									{
										flagC = carry;
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
								}
								else if (op == 2 && Rn == 15)
								{
									imm5 = (imm3 << 2) + imm2;
									// With Rn 15, op 2 is MOV or a shift by immediate, chosen by
									// type and the 5-bit amount imm3:imm2; amount 0 with type 0 is
									// the plain move.
									if (type == 0 && imm5 == 0)
									{
										// MOV register
										if (Rd == 15)
										{
											R[Rd] = R[Rm];
										}
										else
										{
											R[Rd] = R[Rm];
											if (setFlags != 0)
											{
												bFlagZ = R[Rd] == 0;
												flagN = (R[Rd] & 0x80000000) >> 31;
											}
										}
									}
									else if (type == 0)
									{
										// LSL immediate
										c = R[Rm];
										R[Rd] = R[Rm] << (int)imm5;
										if (setFlags != 0)
										{
											// Same carry rule as the 16-bit LSL: the last bit
											// shifted out.
											flagC = (c << (int)imm5 - 1) >> 31;
											bFlagZ = R[Rd] == 0;
											flagN = (R[Rd] & 0x80000000) >> 31;
										}
									}
									else if (type == 1)
									{
										// LSR immediate; imm5 0 shifts by 32
										shiftOut = Shift_C(R[Rm], SRType.SRType_LSR, imm5 == 0 ? 32u : imm5, flagC);
										R[Rd] = shiftOut.Item1;
										if (setFlags != 0)
										{
											flagC = shiftOut.Item2;
											bFlagZ = R[Rd] == 0;
											flagN = (R[Rd] & 0x80000000) >> 31;
										}
									}
									else if (type == 2)
									{
										// ASR immediate
										shiftOut = Shift_C(R[Rm], SRType.SRType_ASR, imm5 == 0 ? 32u : imm5, flagC);
										shifted = shiftOut.Item1;
										carry = shiftOut.Item2;
										R[Rd] = shifted;
										if (setFlags != 0)
										{
											flagC = carry;
											bFlagZ = R[Rd] == 0;
											flagN = (R[Rd] & 0x80000000) >> 31;
										}
									}
									else if (type == 3 && imm5 == 0)
									{
										// RRX
										shiftOut = Shift_C(R[Rm], SRType.SRType_RRX, 1, flagC);
										// RRX shifts right by one, moving C into bit 31 and bit 0
										// out to C. Example: 0x00000003 with C 0 gives 0x00000001
										// and C 1.
										shifted = shiftOut.Item1;
										carry = shiftOut.Item2;
										R[Rd] = shifted;
										if (setFlags != 0)
										{
											flagC = carry;
											bFlagZ = R[Rd] == 0;
											flagN = (R[Rd] & 0x80000000) >> 31;
										}
									}
									else if (type == 3)
									{
										// ROR immediate
										decodedShift = DecodeImmShift(type, imm5);
										shiftOut = Shift_C(R[Rm], SRType.SRType_ROR, decodedShift.Item2, flagC);
										shifted = shiftOut.Item1;
										carry = shiftOut.Item2;
										R[Rd] = shifted;
										if (setFlags != 0)
										{
											flagC = carry;
											bFlagZ = R[Rd] == 0;
											flagN = (R[Rd] & 0x80000000) >> 31;
										}
									}
									else
										throw new InvalidInstructionException();
								}
								else if (op == 2)
								{
									// ORR register
									decodedShift = DecodeImmShift(type, (imm3 << 2) + imm2);
									shiftOut = Shift_C(R[Rm], decodedShift.Item1, decodedShift.Item2, flagC);
									shifted = shiftOut.Item1;
									carry = shiftOut.Item2;
									R[Rd] = R[Rn] | shifted;
									if (setFlags != 0)
									{
										flagC = carry;
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
								}
								else if (op == 3 && Rn == 15)
								{
									// MVN register
									decodedShift = DecodeImmShift(type, (imm3 << 2) + imm2);
									shiftOut = Shift_C(R[Rm], decodedShift.Item1, decodedShift.Item2, flagC);
									shifted = shiftOut.Item1;
									carry = shiftOut.Item2;
									R[Rd] = ~shifted;
									if (setFlags != 0)
									{
										flagC = carry;
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
								}
								else if (op == 3)
								{
									// ORN register
									decodedShift = DecodeImmShift(type, (imm3 << 2) + imm2);
									shiftOut = Shift_C(R[Rm], decodedShift.Item1, decodedShift.Item2, flagC);
									shifted = shiftOut.Item1;
									carry = shiftOut.Item2;
									R[Rd] = R[Rn] | ~shifted;
									if (setFlags != 0)
									{
										flagC = carry;
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
								}
								else if (op == 4 && Rd == 15 && setFlags == 1)
								{
									// TEQ register
									decodedShift = DecodeImmShift(type, (imm3 << 2) + imm2);
									shiftOut = Shift_C(R[Rm], decodedShift.Item1, decodedShift.Item2, flagC);
									shifted = shiftOut.Item1;
									carry = shiftOut.Item2;
									temp = R[Rn] ^ shifted;
									flagC = carry;
									bFlagZ = temp == 0;
									flagN = (temp & 0x80000000) >> 31;
								}
								else if (op == 4)
								{
									// EOR register
									decodedShift = DecodeImmShift(type, (imm3 << 2) + imm2);
									shiftOut = Shift_C(R[Rm], decodedShift.Item1, decodedShift.Item2, flagC);
									shifted = shiftOut.Item1;
									carry = shiftOut.Item2;
									R[Rd] = R[Rn] ^ shifted;
									if (setFlags != 0)
									{
										flagC = carry;
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
								}
								else if (op == 6 && setFlags == 0 && type == 0)
								{
									// PKHBT
									bool topBottom = type >> 1 == 1;
									// PKHBT, type 0, keeps Rn's low half and takes the top half of
									// the shifted Rm; PKHTB, type 2, keeps Rn's top half and takes
									// the low half of the shifted Rm, selected by topBottom.
									decodedShift = DecodeImmShift(type, (imm3 << 2) + imm2);
									shifted = Shift(R[Rm], decodedShift.Item1, decodedShift.Item2, flagC);
									if (topBottom)
										R[Rd] = (R[Rn] & 0xFFFF0000) + (shifted & 0xFFFF);
									else
										R[Rd] = (shifted & 0xFFFF0000) + (R[Rn] & 0xFFFF);
								}
								else if (op == 6 && setFlags == 0 && type == 2)
								{
									// PKHTB
									bool topBottom = type >> 1 == 1;
									decodedShift = DecodeImmShift(type, (imm3 << 2) + imm2);
									shifted = Shift(R[Rm], decodedShift.Item1, decodedShift.Item2, flagC);
									if (topBottom)
										R[Rd] = (R[Rn] & 0xFFFF0000) + (shifted & 0xFFFF);
									else
										R[Rd] = (shifted & 0xFFFF0000) + (R[Rn] & 0xFFFF);
								}
								else if (op == 10)
								{
									// ADC register
									decodedShift = DecodeImmShift(type, (imm3 << 2) + imm2);
									shifted = Shift(R[Rm], decodedShift.Item1, decodedShift.Item2, flagC);
									result = (ulong)R[Rn] + (ulong)shifted + flagC;
									signedResult = (long)(int)R[Rn] + (long)(int)shifted + flagC;
									R[Rd] = (uint)result;
									if (setFlags != 0)
									{
										bFlagV = signedResult != (int)signedResult;
										flagC = (uint)(result >> 32 & 1);
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
								}
								else if (op == 11)
								{
									// SBC register
									decodedShift = DecodeImmShift(type, (imm3 << 2) + imm2);
									shifted = Shift(R[Rm], decodedShift.Item1, decodedShift.Item2, flagC);
									// Computed as Rn + NOT(shifted) + C in ulong; with C 1 this
									// equals the subtraction and wraps past 2^64 when no borrow
									// occurs. Example: 5 and 3 wrap to 2 with bit 32 clear, so C
									// is 1; 3 and 5 leave bit 32 set, so C is 0.
									result = R[Rn] + ~(ulong)shifted + flagC;
									signedResult = (int)R[Rn] + ~(long)(int)shifted + flagC;
									R[Rd] = (uint)result;
									if (setFlags != 0)
									{
										bFlagV = signedResult != (int)signedResult;
										flagC = (uint)((~(result >> 32)) & 1);
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
								}
								else if (op == 13 && Rd == 15)
								{
									// CMP register
									decodedShift = DecodeImmShift(type, (imm3 << 2) + imm2);
									shifted = Shift(R[Rm], decodedShift.Item1, decodedShift.Item2, flagC);
									result = (ulong)R[Rn] - (ulong)shifted;
									signedResult = (long)(int)R[Rn] - (long)(int)shifted;
									bFlagV = signedResult != (int)signedResult;
									flagC = (uint)((~(result >> 32)) & 1);
									bFlagZ = (result & 0xFFFFFFFF) == 0;
									flagN = (uint)(result & 0x80000000) >> 31;
								}
								else if (op == 13)
								{
									// SUB register
									decodedShift = DecodeImmShift(type, (imm3 << 2) + imm2);
									shifted = Shift(R[Rm], decodedShift.Item1, decodedShift.Item2, flagC);
									result = (ulong)R[Rn] - (ulong)shifted;
									signedResult = (long)(int)R[Rn] - (long)(int)shifted;
									R[Rd] = (uint)result;
									if (setFlags != 0)
									{
										bFlagV = signedResult != (int)signedResult;
										flagC = (uint)((~(result >> 32)) & 1);
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
								}
								else if (op == 14)
								{
									// RSB register
									decodedShift = DecodeImmShift(type, (imm3 << 2) + imm2);
									shifted = Shift(R[Rm], decodedShift.Item1, decodedShift.Item2, flagC);
									// Reverse subtract as NOT(Rn) + shifted + 1, so C comes
									// straight from bit 32 of the sum. Example: Rn 3 and shifted 5
									// give 0xFFFFFFFC + 6 = 0x100000002, so Rd 2 and C 1.
									result = (ulong)~R[Rn] + (ulong)shifted + 1;
									signedResult = (long)~(int)R[Rn] + (long)(int)shifted + 1;
									R[Rd] = (uint)result;
									if (setFlags != 0)
									{
										bFlagV = signedResult != (int)signedResult;
										flagC = (uint)(result >> 32 & 1);
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
								}
								else
									throw new InvalidInstructionException();
                                #endregion
							}
							else if ((instruction & 0x1180F080) == 0x1000F000)
							{
                                #region Register-controlled shift
								type = (instruction & 0x00600000) >> 21;
								setFlags = (instruction & 0x00100000) >> 20;
								Rd = (instruction & 0xF00) >> 8;
								// Rn is shifted by the bottom byte of Rm; type picks LSL, LSR, ASR
								// or ROR, and op must be 0.
								op = (instruction & 0x70) >> 4;
								if (type == 0 && op == 0)
								{
									// LSL register
									shiftOut = Shift_C(R[Rn], SRType.SRType_LSL, R[Rm] & 0xFF, flagC);
									R[Rd] = shiftOut.Item1;
									if (setFlags != 0)
									{
										flagC = shiftOut.Item2;
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
								}
								else if (type == 1 && op == 0)
								{
									// LSR register
									shiftOut = Shift_C(R[Rn], SRType.SRType_LSR, R[Rm] & 0xFF, flagC);
									R[Rd] = shiftOut.Item1;
									if (setFlags != 0)
									{
										flagC = shiftOut.Item2;
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
								}
								else if (type == 2 && op == 0)
								{
									// ASR register
									shiftOut = Shift_C(R[Rn], SRType.SRType_ASR, R[Rm] & 0xFF, flagC);
									R[Rd] = shiftOut.Item1;
									if (setFlags != 0)
									{
										flagC = shiftOut.Item2;
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
								}
								else if (type == 3 && op == 0)
								{
									// ROR register
									shiftOut = Shift_C(R[Rn], SRType.SRType_ROR, R[Rm] & 0xFF, flagC);
									R[Rd] = shiftOut.Item1;
									if (setFlags != 0)
									{
										flagC = shiftOut.Item2;
										bFlagZ = R[Rd] == 0;
										flagN = (R[Rd] & 0x80000000) >> 31;
									}
								}
								else
									throw new InvalidInstructionException();
                                #endregion
							}
							else if ((instruction & 0x1180F080) == 0x1000F080)
							{
                                #region Extend and extend with add
								op = (instruction & 0x00700000) >> 20;
								Rd = (instruction & 0xF00) >> 8;
								// The rotate field counts bytes: 1 is a rotation by 8 bits.
								rotation = (instruction & 0x30) >> 1;
								// op picks byte, halfword or dual-byte extension and its
								// signedness; Rn 15 is a plain extend and any other Rn adds. The
								// two shifts rotate Rm right by 0, 8, 16 or 24; for 0, C# masks
								// the count 32 to 0, so both parts equal Rm and the OR leaves it
								// unchanged. Example: rotation 8 turns 0x11223344 into 0x44112233,
								// whose low byte is 0x33.
								if (op == 4 && Rn != 15)
								{
									// SXTAB
									temp = (R[Rm] >> (int)rotation) | (R[Rm] << 32 - (int)rotation);
									R[Rd] = temp & 0xFF;
									if ((R[Rd] & 0x80) != 0)
										R[Rd] = 0xFFFFFF00 | R[Rd];
									R[Rd] = R[Rn] + R[Rd];
								}
								else if (op == 2 && Rn != 15)
								{
									// SXTAB16
									temp = (R[Rm] >> (int)rotation) | (R[Rm] << 32 - (int)rotation);
									R[Rd] = temp & 0x00FF00FF;
									if ((R[Rd] & 0x80) != 0)
										R[Rd] = 0xFF00 | R[Rd];
									if ((R[Rd] & 0x800000) != 0)
										R[Rd] = 0xFF000000 | R[Rd];
									R[Rd] = R[Rn] + R[Rd];
								}
								else if (op == 0 && Rn != 15)
								{
									// SXTAH
									temp = (R[Rm] >> (int)rotation) | (R[Rm] << 32 - (int)rotation);
									R[Rd] = temp & 0xFFFF;
									if ((R[Rd] & 0x8000) != 0)
										R[Rd] = 0xFFFF0000 | R[Rd];
									R[Rd] = R[Rn] + R[Rd];
								}
								else if (op == 4 && Rn == 15)
								{
									// SXTB
									temp = (R[Rm] >> (int)rotation) | (R[Rm] << 32 - (int)rotation);
									R[Rd] = temp & 0xFF;
									if ((R[Rd] & 0x80) != 0)
										R[Rd] = 0xFFFFFF00 | R[Rd];
								}
								else if (op == 2 && Rn == 15)
								{
									// SXTB16
									temp = (R[Rm] >> (int)rotation) | (R[Rm] << 32 - (int)rotation);
									R[Rd] = temp & 0x00FF00FF;
									if ((R[Rd] & 0x80) != 0)
										R[Rd] = 0xFF00 | R[Rd];
									if ((R[Rd] & 0x800000) != 0)
										R[Rd] = 0xFF000000 | R[Rd];
								}
								else if (op == 0 && Rn == 15)
								{
									// SXTH
									temp = (R[Rm] >> (int)rotation) | (R[Rm] << 32 - (int)rotation);
									R[Rd] = temp & 0xFFFF;
									if ((R[Rd] & 0x8000) != 0)
										R[Rd] = 0xFFFF0000 | R[Rd];
								}
								else if (op == 5 && Rn != 15)
								{
									// UXTAB
									temp = (R[Rm] >> (int)rotation) | (R[Rm] << 32 - (int)rotation);
									R[Rd] = R[Rn] + (temp & 0xFF);
								}
								else if (op == 3 && Rn != 15)
								{
									// UXTAB16
									temp = (R[Rm] >> (int)rotation) | (R[Rm] << 32 - (int)rotation);
									// Each zero-extended byte is added to its own halfword of Rn,
									// and each lane is masked so a carry out of the low halfword
									// cannot reach the high one.
									R[Rd] = (((R[Rn] & 0xFFFF) + (temp & 0xFF)) & 0xFFFF) + (((R[Rn] & 0xFFFF0000) + (temp & 0xFF0000)) & 0xFFFF0000);
								}
								else if (op == 1 && Rn != 15)
								{
									// UXTAH
									temp = (R[Rm] >> (int)rotation) | (R[Rm] << 32 - (int)rotation);
									R[Rd] = R[Rn] + (temp & 0xFFFF);
								}
								else if (op == 5 && Rn == 15)
								{
									// UXTB
									temp = (R[Rm] >> (int)rotation) | (R[Rm] << 32 - (int)rotation);
									R[Rd] = temp & 0xFF;
								}
								else if (op == 3 && Rn == 15)
								{
									// UXTB16
									temp = (R[Rm] >> (int)rotation) | (R[Rm] << 32 - (int)rotation);
									R[Rd] = temp & 0x00FF00FF;
								}
								else if (op == 1 && Rn == 15)
								{
									// UXTH
									temp = (R[Rm] >> (int)rotation) | (R[Rm] << 32 - (int)rotation);
									R[Rd] = temp & 0xFFFF;
								}
								else
									throw new InvalidInstructionException();
                                #endregion
							}
							else if ((instruction & 0x1180F080) == 0x1080F000)
							{
                                #region Parallel addition and subtraction
								op = (instruction & 0x00700000) >> 20;
								Rd = (instruction & 0xF00) >> 8;
								// op chooses the operation (0 ADD8, 1 ADD16, 2 ASX, 4 SUB8, 5
								// SUB16, 6 SAX) and op2 the flavour: 0 signed, 1 signed
								// saturating, 2 signed halving, 4 unsigned, 5 unsigned saturating,
								// 6 unsigned halving.
								op2 = (instruction & 0x70) >> 4;
								if (op == 1 && op2 == 1)
								{
									// QADD16
									sat0 = SignedSatQ(((int)R[Rn] & 0xFFFF) + ((int)R[Rm] & 0xFFFF), 16);
									sat1 = SignedSatQ((int)((R[Rn] >> 16) + (R[Rm] >> 16)), 16);
									R[Rd] = sat0.Item1 | sat1.Item1 << 16;
								}
								else if (op == 0 && op2 == 1)
								{
									// QADD8
									s0 = ((int)R[Rn] & 0xFF) + ((int)R[Rm] & 0xFF);
									s1 = ((int)(R[Rn] >> 8) & 0xFF) + ((int)(R[Rm] >> 8) & 0xFF);
									s2 = ((int)(R[Rn] >> 16) & 0xFF) + ((int)(R[Rm] >> 16) & 0xFF);
									s3 = ((int)(R[Rn] >> 24) & 0xFF) + ((int)(R[Rm] >> 24) & 0xFF);
									sat0 = SignedSatQ(s0, 8);
									sat1 = SignedSatQ(s1, 8);
									sat2 = SignedSatQ(s2, 8);
									sat3 = SignedSatQ(s3, 8);
									R[Rd] = sat0.Item1 | sat1.Item1 << 8 | sat2.Item1 << 16 | sat3.Item1 << 24;
								}
								else if (op == 2 && op2 == 1)
								{
									// QASX
									s0 = ((int)R[Rn] & 0xFFFF) - (int)(R[Rm] >> 16);
									s1 = ((int)(R[Rn] >> 16) & 0xFF) + ((int)R[Rm] & 0xFFFF);
									sat0 = SignedSatQ(s0, 16);
									sat1 = SignedSatQ(s1, 16);
									R[Rd] = sat0.Item1 | sat1.Item1 << 16;
								}
								else if (op == 5 && op2 == 1)
								{
									// QSUB16
									s0 = ((int)R[Rn] & 0xFFFF) - ((int)R[Rm] & 0xFFFF);
									s1 = (int)((R[Rn] >> 16) - (R[Rm] >> 16));
									sat0 = SignedSatQ(s0, 16);
									sat1 = SignedSatQ(s1, 16);
									R[Rd] = sat0.Item1 | sat1.Item1 << 16;
								}
								else if (op == 4 && op2 == 1)
								{
									// QSUB8
									s0 = ((int)R[Rn] & 0xFF) - ((int)R[Rm] & 0xFF);
									s1 = ((int)(R[Rn] >> 8) & 0xFF) - ((int)(R[Rm] >> 8) & 0xFF);
									s2 = ((int)(R[Rn] >> 16) & 0xFF) - ((int)(R[Rm] >> 16) & 0xFF);
									s3 = ((int)(R[Rn] >> 24) & 0xFF) - ((int)(R[Rm] >> 24) & 0xFF);
									sat0 = SignedSatQ(s0, 8);
									sat1 = SignedSatQ(s1, 8);
									sat2 = SignedSatQ(s2, 8);
									sat3 = SignedSatQ(s3, 8);
									R[Rd] = sat0.Item1 | sat1.Item1 << 8 | sat2.Item1 << 16 | sat3.Item1 << 24;
								}
								else if (op == 6 && op2 == 1)
								{
									// QSAX
									s0 = ((int)R[Rn] & 0xFFFF) + (int)(R[Rm] >> 16);
									s1 = ((int)(R[Rn] >> 16) & 0xFF) - ((int)R[Rm] & 0xFFFF);
									sat0 = SignedSatQ(s0, 16);
									sat1 = SignedSatQ(s1, 16);
									R[Rd] = sat0.Item1 | sat1.Item1 << 16;
								}
								else if (op == 1 && op2 == 0)
								{
									// SADD16
									s0 = ((int)R[Rn] & 0xFFFF) + ((int)R[Rm] & 0xFFFF);
									s1 = ((int)(R[Rn] >> 16) & 0xFFFF) + ((int)(R[Rm] >> 16) & 0xFFFF);
									R[Rd] = (uint)(s0 | s1 << 16);
								}
								else if (op == 0 && op2 == 0)
								{
									// SADD8
									s0 = ((int)R[Rn] & 0xFF) + ((int)R[Rm] & 0xFF);
									s1 = ((int)(R[Rn] >> 8) & 0xFF) + ((int)(R[Rm] >> 8) & 0xFF);
									s2 = ((int)(R[Rn] >> 16) & 0xFF) + ((int)(R[Rm] >> 16) & 0xFF);
									s3 = ((int)(R[Rn] >> 24) & 0xFF) + ((int)(R[Rm] >> 24) & 0xFF);
									R[Rd] = (uint)(s0 | s1 << 8 | s2 << 16 | s3 << 24);
								}
								else if (op == 2 && op2 == 0)
								{
									// SASX
									s0 = ((int)R[Rn] & 0xFFFF) - (int)(R[Rm] >> 16);
									s1 = (int)(R[Rn] >> 16) + ((int)R[Rm] & 0xFFFF);
									R[Rd] = (uint)(s0 | s1 << 16);
								}
								else if (op == 1 && op2 == 2)
								{
									// SHADD16
									s0 = ((int)R[Rn] & 0xFFFF) + ((int)R[Rm] & 0xFFFF);
									s1 = ((int)(R[Rn] >> 16) & 0xFFFF) + ((int)(R[Rm] >> 16) & 0xFFFF);
									R[Rd] = (uint)(s0 >> 1 | s1 >> 1 << 16);
								}
								else if (op == 0 && op2 == 2)
								{
									// SHADD8
									s0 = ((int)R[Rn] & 0xFF) + ((int)R[Rm] & 0xFF);
									s1 = ((int)(R[Rn] >> 8) & 0xFF) + ((int)(R[Rm] >> 8) & 0xFF);
									s2 = ((int)(R[Rn] >> 16) & 0xFF) + ((int)(R[Rm] >> 16) & 0xFF);
									s3 = ((int)(R[Rn] >> 24) & 0xFF) + ((int)(R[Rm] >> 24) & 0xFF);
									R[Rd] = (uint)(s0 >> 1 | s1 >> 1 << 8 | s2 >> 1 << 16 | s3 >> 1 << 24);
								}
								else if (op == 2 && op2 == 2)
								{
									// SHASX
									s0 = ((int)R[Rn] & 0xFFFF) - (int)(R[Rm] >> 16);
									s1 = (int)(R[Rn] >> 16) + ((int)R[Rm] & 0xFFFF);
									R[Rd] = (uint)(s0 >> 1 | s1 >> 1 << 16);
								}
								else if (op == 5 && op2 == 2)
								{
									// SHSUB16
									s0 = ((int)R[Rn] & 0xFFFF) - ((int)R[Rm] & 0xFFFF);
									s1 = (int)((R[Rn] >> 16) - (R[Rm] >> 16));
									R[Rd] = (uint)(s0 >> 1 | s1 >> 1 << 16);
								}
								else if (op == 4 && op2 == 2)
								{
									// SHSUB8
									s0 = ((int)R[Rn] & 0xFF) - ((int)R[Rm] & 0xFF);
									s1 = ((int)(R[Rn] >> 8) & 0xFF) - ((int)(R[Rm] >> 8) & 0xFF);
									s2 = ((int)(R[Rn] >> 16) & 0xFF) - ((int)(R[Rm] >> 16) & 0xFF);
									s3 = ((int)(R[Rn] >> 24) & 0xFF) - ((int)(R[Rm] >> 24) & 0xFF);
									R[Rd] = (uint)(s0 >> 1 | s1 >> 1 << 8 | s2 >> 1 << 16 | s3 >> 1 << 24);
								}
								else if (op == 6 && op2 == 2)
								{
									// SHSAX
									s0 = ((int)R[Rn] & 0xFFFF) + (int)(R[Rm] >> 16);
									s1 = (int)(R[Rn] >> 16) - ((int)R[Rm] & 0xFFFF);
									R[Rd] = (uint)(s0 >> 1 | s1 >> 1 << 16);
								}
								else if (op == 5 && op2 == 0)
								{
									// SSUB16
									s0 = ((int)R[Rn] & 0xFFFF) - ((int)R[Rm] & 0xFFFF);
									s1 = ((int)(R[Rn] >> 16) & 0xFFFF) - ((int)(R[Rm] >> 16) & 0xFFFF);
									R[Rd] = (uint)(s0 | s1 << 16);
								}
								else if (op == 4 && op2 == 0)
								{
									// SSUB8
									s0 = ((int)R[Rn] & 0xFF) - ((int)R[Rm] & 0xFF);
									s1 = ((int)(R[Rn] >> 8) & 0xFF) - ((int)(R[Rm] >> 8) & 0xFF);
									s2 = ((int)(R[Rn] >> 16) & 0xFF) - ((int)(R[Rm] >> 16) & 0xFF);
									s3 = ((int)(R[Rn] >> 24) & 0xFF) - ((int)(R[Rm] >> 24) & 0xFF);
									R[Rd] = (uint)(s0 | s1 << 8 | s2 << 16 | s3 << 24);
								}
								else if (op == 1 && op2 == 4)
								{
									// UADD16
									u0 = (R[Rn] & 0xFFFF) + (R[Rm] & 0xFFFF);
									u1 = (R[Rn] >> 16 & 0xFFFF) + (R[Rm] >> 16 & 0xFFFF);
									R[Rd] = u0 | u1 << 16;
								}
								else if (op == 0 && op2 == 4)
								{
									// UADD8
									u0 = (R[Rn] & 0xFF) + (R[Rm] & 0xFF);
									u1 = (R[Rn] >> 8 & 0xFF) + (R[Rm] >> 8 & 0xFF);
									u2 = (R[Rn] >> 16 & 0xFF) + (R[Rm] >> 16 & 0xFF);
									u3 = (R[Rn] >> 24 & 0xFF) + (R[Rm] >> 24 & 0xFF);
									R[Rd] = u0 | u1 << 8 | u2 << 16 | u3 << 24;
								}
								else if (op == 2 && op2 == 4)
								{
									// UASX
									u0 = (R[Rn] & 0xFFFF) - (R[Rm] >> 16);
									u1 = (R[Rn] >> 16) - (R[Rm] & 0xFFFF);
									R[Rd] = u1 | u0 << 16;
								}
								else if (op == 1 && op2 == 6)
								{
									// UHADD16
									u0 = (R[Rn] & 0xFFFF) + (R[Rm] & 0xFFFF);
									u1 = (R[Rn] >> 16 & 0xFFFF) + (R[Rm] >> 16 & 0xFFFF);
									R[Rd] = u0 >> 1 | u1 >> 1 << 16;
								}
								else if (op == 0 && op2 == 6)
								{
									// UHADD8
									u0 = (R[Rn] & 0xFF) + (R[Rm] & 0xFF);
									u1 = (R[Rn] >> 8 & 0xFF) + (R[Rm] >> 8 & 0xFF);
									u2 = (R[Rn] >> 16 & 0xFF) + (R[Rm] >> 16 & 0xFF);
									u3 = (R[Rn] >> 24 & 0xFF) + (R[Rm] >> 24 & 0xFF);
									R[Rd] = u0 >> 1 | u1 >> 1 << 8 | u2 >> 1 << 16 | u3 >> 1 << 24;
								}
								else if (op == 2 && op2 == 6)
								{
									// UHASX
									u0 = (R[Rn] & 0xFFFF) - (R[Rm] >> 16);
									u1 = (R[Rn] >> 16) + (R[Rm] & 0xFFFF);
									R[Rd] = u0 >> 1 | u1 >> 1 << 16;
								}
								else if (op == 5 && op2 == 6)
								{
									// UHSUB16
									u0 = (R[Rn] & 0xFFFF) - (R[Rm] & 0xFFFF);
									u1 = (R[Rn] >> 16) - (R[Rm] >> 16);
									R[Rd] = u0 >> 1 | u1 >> 1 << 16;
								}
								else if (op == 4 && op2 == 6)
								{
									// UHSUB8
									u0 = (R[Rn] & 0xFF) - (R[Rm] & 0xFF);
									u1 = (R[Rn] >> 8 & 0xFF) - (R[Rm] >> 8 & 0xFF);
									u2 = (R[Rn] >> 16 & 0xFF) - (R[Rm] >> 16 & 0xFF);
									u3 = (R[Rn] >> 24 & 0xFF) - (R[Rm] >> 24 & 0xFF);
									R[Rd] = u0 >> 1 | u1 >> 1 << 8 | u2 >> 1 << 16 | u3 >> 1 << 24;
								}
								else if (op == 6 && op2 == 6)
								{
									// UHSAX
									u0 = (R[Rn] & 0xFFFF) + (R[Rm] >> 16);
									u1 = (R[Rn] >> 16) - (R[Rm] & 0xFFFF);
									R[Rd] = u0 >> 1 | u1 >> 1 << 16;
								}
								else if (op == 1 && op2 == 5)
								{
									// UQADD16
									u0 = (R[Rn] & 0xFFFF) + (R[Rm] & 0xFFFF);
									u1 = (R[Rn] >> 16) + (R[Rm] >> 16);
									sat0 = UnsignedSatQ(u0, 16);
									sat1 = UnsignedSatQ(u1, 16);
									R[Rd] = sat0.Item1 | sat1.Item1 << 16;
								}
								else if (op == 0 && op2 == 5)
								{
									// UQADD8
									u0 = (R[Rn] & 0xFF) + (R[Rm] & 0xFF);
									u1 = (R[Rn] >> 8 & 0xFF) + (R[Rm] >> 8 & 0xFF);
									u2 = (R[Rn] >> 16 & 0xFF) + (R[Rm] >> 16 & 0xFF);
									u3 = (R[Rn] >> 24 & 0xFF) + (R[Rm] >> 24 & 0xFF);
									// Each byte sum is clamped to 255 on its own. Example: 0xF0 +
									// 0x20 = 0x110 becomes 0xFF.
									sat0 = UnsignedSatQ(u0, 8);
									sat1 = UnsignedSatQ(u1, 8);
									sat2 = UnsignedSatQ(u2, 8);
									sat3 = UnsignedSatQ(u3, 8);
									R[Rd] = sat0.Item1 | sat1.Item1 << 8 | sat2.Item1 << 16 | sat3.Item1 << 24;
								}
								else if (op == 2 && op2 == 5)
								{
									// UQASX
									u0 = (R[Rn] & 0xFFFF) - (R[Rm] >> 16);
									u1 = (R[Rn] >> 16 & 0xFF) + (R[Rm] & 0xFFFF);
									sat0 = UnsignedSatQ(u0, 16);
									sat1 = UnsignedSatQ(u1, 16);
									R[Rd] = sat0.Item1 | sat1.Item1 << 16;
								}
								else if (op == 5 && op2 == 5)
								{
									// UQSUB16
									u0 = (R[Rn] & 0xFFFF) - (R[Rm] & 0xFFFF);
									u1 = (R[Rn] >> 16) - (R[Rm] >> 16);
									sat0 = UnsignedSatQ(u0, 16);
									sat1 = UnsignedSatQ(u1, 16);
									R[Rd] = sat0.Item1 | sat1.Item1 << 16;
								}
								else if (op == 4 && op2 == 5)
								{
									// UQSUB8
									u0 = (R[Rn] & 0xFF) - (R[Rm] & 0xFF);
									u1 = (R[Rn] >> 8 & 0xFF) - (R[Rm] >> 8 & 0xFF);
									u2 = (R[Rn] >> 16 & 0xFF) - (R[Rm] >> 16 & 0xFF);
									u3 = (R[Rn] >> 24 & 0xFF) - (R[Rm] >> 24 & 0xFF);
									sat0 = UnsignedSatQ(u0, 8);
									sat1 = UnsignedSatQ(u1, 8);
									sat2 = UnsignedSatQ(u2, 8);
									sat3 = UnsignedSatQ(u3, 8);
									R[Rd] = sat0.Item1 | sat1.Item1 << 8 | sat2.Item1 << 16 | sat3.Item1 << 24;
								}
								else if (op == 6 && op2 == 5)
								{
									// UQSAX
									u0 = (R[Rn] & 0xFFFF) + (R[Rm] >> 16);
									u1 = (R[Rn] >> 16 & 0xFF) - (R[Rm] & 0xFFFF);
									sat0 = UnsignedSatQ(u0, 16);
									sat1 = UnsignedSatQ(u1, 16);
									R[Rd] = sat0.Item1 | sat1.Item1 << 16;
								}
								else if (op == 5 && op2 == 4)
								{
									// USUB16
									u0 = (R[Rn] & 0xFFFF) - (R[Rm] & 0xFFFF);
									u1 = (R[Rn] >> 16) - (R[Rm] >> 16);
									R[Rd] = u0 | u1 << 16;
								}
								else if (op == 4 && op2 == 4)
								{
									// USUB8
									u0 = (R[Rn] & 0xFF) - (R[Rm] & 0xFF);
									u1 = (R[Rn] >> 8 & 0xFF) - (R[Rm] >> 8 & 0xFF);
									u2 = (R[Rn] >> 16 & 0xFF) - (R[Rm] >> 16 & 0xFF);
									u3 = (R[Rn] >> 24 & 0xFF) - (R[Rm] >> 24 & 0xFF);
									R[Rd] = u0 | u1 << 8 | u2 << 16 | u3 << 24;
								}
								else if (op == 6 && op2 == 4)
								{
									// USAX
									u0 = (R[Rn] & 0xFFFF) + (R[Rm] >> 16);
									u1 = (R[Rn] >> 16 & 0xFF) - (R[Rm] & 0xFFFF);
									R[Rd] = u0 | u1 << 16;
								}
								else
									throw new InvalidInstructionException();
                                #endregion
							}
							else if ((instruction & 0x1180F080) == 0x1080F080)
							{
                                #region Miscellaneous operations
								op = (instruction & 0x00700000) >> 20;
								Rd = (instruction & 0xF00) >> 8;
								op2 = (instruction & 0x70) >> 4;
								if (op == 3 && op2 == 0)
								{
									// CLZ
									temp = 0;
									imm = R[Rm];
									// Counts left shifts until bit 31 is set, stopping at 32.
									// Example: 0x00010000 gives 15, and 0 gives 32.
									for (; temp < 32 && (imm & 0x80000000) != 0x80000000; temp++)
										imm <<= 1;
									R[Rd] = temp;
								}
								else if (op == 0 && op2 == 0)
								{
									// QADD
									sat0 = SignedSatQ((int)(R[Rm] + R[Rn]), 32);
									R[Rd] = sat0.Item1;
									if (sat0.Item2)
										bFlagQ = true;
								}
								else if (op == 0 && op2 == 1)
								{
									// QDADD
									sat0 = SignedSatQ(2 * (int)R[Rn], 32);
									sat1 = SignedSatQ((int)(R[Rm] + sat0.Item1), 32);
									R[Rd] = sat1.Item1;
									if (sat0.Item2 || sat1.Item2)
										bFlagQ = true;
								}
								else if (op == 0 && op2 == 3)
								{
									// QDSUB
									sat0 = SignedSatQ(2 * (int)R[Rn], 32);
									sat1 = SignedSatQ((int)(R[Rm] - sat0.Item1), 32);
									R[Rd] = sat1.Item1;
									if (sat0.Item2 || sat1.Item2)
										bFlagQ = true;
								}
								else if (op == 0 && op2 == 2)
								{
									// QSUB
									sat0 = SignedSatQ((int)(R[Rm] - R[Rn]), 32);
									R[Rd] = sat0.Item1;
									if (sat0.Item2)
										bFlagQ = true;
								}
								else if (op == 1 && op2 == 2)
								{
									// RBIT
									temp = R[Rm];
									// Reverses the bits by swapping halfwords, bytes, nibbles, bit
									// pairs and single bits in turn. Example: 0x00000001 becomes
									// 0x80000000.
									temp = (temp & 0xFFFF0000) >> 16 | (temp & 0x0000FFFF) << 16;
									temp = (temp & 0xFF00FF00) >> 8 | (temp & 0x00FF00FF) << 8;
									temp = (temp & 0xF0F0F0F0) >> 4 | (temp & 0x0F0F0F0F) << 4;
									temp = (temp & 0xCCCCCCCC) >> 2 | (temp & 0x33333333) << 2;
									temp = (temp & 0xAAAAAAAA) >> 1 | (temp & 0x55555555) << 1;
									R[Rd] = temp;
								}
								else if (op == 1 && op2 == 0)
								{
									// REV
									R[Rd] = (R[Rm] & 0xFF) << 24 | (R[Rm] & 0xFF00) << 8 | (R[Rm] & 0xFF0000) >> 8 | (R[Rm] & 0xFF000000) >> 24;
								}
								else if (op == 1 && op2 == 1)
								{
									// REV16
									R[Rd] = (R[Rm] & 0xFF) << 8 | (R[Rm] & 0xFF00) >> 8 | (R[Rm] & 0xFF0000) << 8 | (R[Rm] & 0xFF000000) >> 8;
								}
								else if (op == 1 && op2 == 3)
								{
									// REVSH
									temp = R[Rm] & 0xFF;
									if ((R[Rm] & 0x80) != 0)
										temp |= 0xFFFF00;
									temp = temp << 8 | (R[Rm] & 0xFF00) >> 8;
									R[Rd] = temp;
								}
								else if (op == 2 && op2 == 0)
								{
									// SEL
									bool ge0 = (PSR & 0x8000) == 1;
									bool ge1 = (PSR & 0x10000) == 1;
									bool ge2 = (PSR & 0x20000) == 1;
									bool ge3 = (PSR & 0x40000) == 1;
									temp = R[Rm];
									if (ge0)
										temp = temp & 0xFFFFFF00 | R[Rn] & 0xFF;
									if (ge1)
										temp = temp & 0xFFFF00FF | R[Rn] & 0xFF00;
									if (ge2)
										temp = temp & 0xFF00FFFF | R[Rn] & 0xFF0000;
									if (ge3)
										temp = temp & 0x00FFFFFF | R[Rn] & 0xFF000000;
									R[Rd] = temp;
								}
								else
									throw new InvalidInstructionException();
                                #endregion
							}
							else if ((instruction & 0x11800000) == 0x11000000)
							{
                                #region Multiply, multiply accumulate and absolute difference
								op = (instruction & 0x00700000) >> 20;
								Ra = (instruction & 0xF000) >> 12;
								Rd = (instruction & 0xF00) >> 8;
								op2 = (instruction & 0xF0) >> 4;
								// Ra 15 selects the forms without an accumulator; op and op2 pick
								// the operation.
								if (op == 0 && op2 == 0 && Ra != 15)
								{
									// MLA
									R[Rd] = R[Rn] * R[Rm] + R[Ra];
								}
								else if (op == 0 && op2 == 1 && Ra != 15)
								{
									// MLS
									R[Rd] = R[Ra] - R[Rn] * R[Rm];
								}
								else if (op == 0 && op2 == 0 && Ra == 15)
								{
									// MUL
									R[Rd] = R[Rn] * R[Rm];
								}
								else if (op == 1 && (op2 & 12) == 0 && Ra != 15)
								{
									// SMLA<x><y>
									bool nHigh = (instruction & 0x20) >> 5 == 1;
									bool mHigh = (instruction & 0x10) >> 4 == 1;
									u0 = R[Rn] & 0xFFFF;
									u1 = R[Rm] & 0xFFFF;
									if (nHigh)
										u0 = R[Rn] >> 16;
									if (mHigh)
										u1 = R[Rm] >> 16;
									signedResult = (long)(int)u0 * (long)(int)u1 + (int)R[Ra];
									result = (ulong)(int)u0 * (ulong)(int)u1 + (ulong)(int)R[Ra];
									R[Rd] = (uint)signedResult;
									bFlagV = (int)signedResult != (int)result;
								}
								else if (op == 2 && (op2 & 14) == 0 && Ra != 15)
								{
									// SMLAD
									bool swap = (instruction & 0x10) >> 4 == 1;
									u1 = R[Rm];
									if (swap)
										u1 = R[Rm] >> 16 | R[Rm] << 16;
									signedResult = (long)(int)(R[Rn] & 0xFFFF) * (long)(int)(u1 & 0xFFFF) & 0xFFFF;
									signedResult += (long)(int)(R[Rn] >> 16) * (long)(int)(u1 >> 16) & 0xFFFF;
									signedResult += (int)R[Ra];
									R[Rd] = (uint)signedResult;
									bFlagV = (int)signedResult != (long)(uint)signedResult;
								}
								else if (op == 3 && (op2 & 14) == 0 && Ra != 15)
								{
									// SMLAW<y>
									bool mHigh = (instruction & 0x10) >> 4 == 1;
									u1 = R[Rm] & 0xFFFF;
									if (mHigh)
										u1 = R[Rm] >> 16;
									signedResult = (long)(int)R[Rn] * (long)(int)u1 + (int)(R[Ra] << 16);
									result = (ulong)(int)R[Rn] * (ulong)(int)u1 + (ulong)(int)(R[Ra] << 16);
									R[Rd] = (uint)((signedResult & 0xFFFFFFFF0000) >> 16);
									bFlagV = (int)signedResult != (int)result;
								}
								else if (op == 4 && (op2 & 14) == 0 && Ra != 15)
								{
									// SMLSD
									bool swap = (instruction & 0x10) >> 4 == 1;
									u1 = R[Rm];
									if (swap)
										u1 = R[Rm] >> 16 | R[Rm] << 16;
									signedResult = (long)(int)(R[Rn] & 0xFFFF) * (long)(int)(u1 & 0xFFFF) & 0xFFFF;
									signedResult -= (long)(int)(R[Rn] >> 16) * (long)(int)(u1 >> 16) & 0xFFFF;
									signedResult += (int)R[Ra];
									R[Rd] = (uint)signedResult;
									bFlagV = (int)signedResult != (long)(uint)signedResult;
								}
								else if (op == 5 && (op2 & 14) == 0 && Ra != 15)
								{
									// SMMLA
									bool round = (instruction & 0x10) >> 4 == 1;
									signedResult = (int)(R[Ra] << 16) + (long)(int)R[Rn] * (long)(int)R[Rm];
									if (round)
										signedResult += 0x80000000L;
									R[Rd] = (uint)(signedResult >> 32);
								}
								else if (op == 6 && (op2 & 14) == 0 && Ra != 15)
								{
									// SMMLS
									bool round = (instruction & 0x10) >> 4 == 1;
									signedResult = (int)(R[Ra] << 16) - (long)(int)R[Rn] * (long)(int)R[Rm];
									if (round)
										signedResult += 0x80000000L;
									R[Rd] = (uint)(signedResult >> 32);
								}
								else if (op == 5 && (op2 & 14) == 0 && Ra == 15)
								{
									// SMMUL
									bool round = (instruction & 0x10) >> 4 == 1;
									signedResult = (long)(int)R[Rn] * (long)(int)R[Rm];
									if (round)
										signedResult += 0x80000000L;
									R[Rd] = (uint)(signedResult >> 32);
								}
								else if (op == 2 && (op2 & 14) == 0 && Ra == 15)
								{
									// SMUAD
									bool swap = (instruction & 0x10) >> 4 == 1;
									u1 = R[Rm];
									if (swap)
										u1 = R[Rm] >> 16 | R[Rm] << 16;
									signedResult = (long)(int)(R[Rn] & 0xFFFF) * (long)(int)(u1 & 0xFFFF) & 0xFFFF;
									signedResult += (long)(int)(R[Rn] >> 16) * (long)(int)(u1 >> 16) & 0xFFFF;
									R[Rd] = (uint)signedResult;
									bFlagV = (int)signedResult != (long)(uint)signedResult;
								}
								else if (op == 1 && (op2 & 12) == 0 && Ra == 15)
								{
									// SMUL<x><y>
									bool nHigh = (instruction & 0x20) >> 5 == 1;
									bool mHigh = (instruction & 0x10) >> 4 == 1;
									u0 = R[Rn] & 0xFFFF;
									u1 = R[Rm] & 0xFFFF;
									if (nHigh)
										u0 = R[Rn] >> 16;
									if (mHigh)
										u1 = R[Rm] >> 16;
									signedResult = (long)(int)u0 * (long)(int)u1;
									R[Rd] = (uint)signedResult;
								}
								else if (op == 3 && (op2 & 14) == 0 && Ra == 15)
								{
									// SMULW<y>
									bool mHigh = (instruction & 0x10) >> 4 == 1;
									u1 = R[Rm] & 0xFFFF;
									if (mHigh)
										u1 = R[Rm] >> 16;
									signedResult = (long)(int)R[Rn] * (long)(int)u1;
									R[Rd] = (uint)(signedResult >> 16);
								}
								else if (op == 4 && (op2 & 14) == 0 && Ra == 15)
								{
									// SMUSD
									bool swap = (instruction & 0x10) >> 4 == 1;
									u1 = R[Rm];
									if (swap)
										u1 = R[Rm] >> 16 | R[Rm] << 16;
									signedResult = (long)(int)(R[Rn] & 0xFFFF) * (long)(int)(u1 & 0xFFFF) & 0xFFFF;
									signedResult -= (long)(int)(R[Rn] >> 16) * (long)(int)(u1 >> 16) & 0xFFFF;
									R[Rd] = (uint)signedResult;
								}
								else if (op == 7 && op2 == 0 && Ra == 15)
								{
									// USAD8
									s0 = Math.Abs(((int)R[Rn] & 0xFF) - ((int)R[Rm] & 0xFF));
									s1 = Math.Abs(((int)(R[Rn] >> 8) & 0xFF) - ((int)(R[Rm] >> 8) & 0xFF));
									s2 = Math.Abs(((int)(R[Rn] >> 16) & 0xFF) - ((int)(R[Rm] >> 16) & 0xFF));
									s3 = Math.Abs(((int)(R[Rn] >> 24) & 0xFF) - ((int)(R[Rm] >> 24) & 0xFF));
									R[Rd] = (uint)(s0 + s1 + s2 + s3);
								}
								else if (op == 7 && op2 == 0 && Ra != 15)
								{
									// USADA8
									s0 = Math.Abs(((int)R[Rn] & 0xFF) - ((int)R[Rm] & 0xFF));
									s1 = Math.Abs(((int)(R[Rn] >> 8) & 0xFF) - ((int)(R[Rm] >> 8) & 0xFF));
									s2 = Math.Abs(((int)(R[Rn] >> 16) & 0xFF) - ((int)(R[Rm] >> 16) & 0xFF));
									s3 = Math.Abs(((int)(R[Rn] >> 24) & 0xFF) - ((int)(R[Rm] >> 24) & 0xFF));
									R[Rd] = R[Ra] + (uint)(s0 + s1 + s2 + s3);
								}
								else
									throw new InvalidInstructionException();
                                #endregion
							}
							else if ((instruction & 0x11800000) == 0x11800000)
							{
                                #region Long multiply, long multiply accumulate and divide
								op = (instruction & 0x00700000) >> 20;
								RdLo = (instruction & 0xF000) >> 12;
								// RdHi, bits 11 to 8, is also the destination of SDIV and UDIV. A
								// zero divisor throws DivideByZeroException, which CpuStep turns
								// into exception 3; for SDIV, int.MinValue divided by -1 throws
								// OverflowException, which takes the general path and halts the
								// core.
								RdHi = (instruction & 0xF00) >> 8;
								op2 = (instruction & 0xF0) >> 4;
								if (op == 0 && op2 == 0)
								{
									// SMULL
									signedResult = (long)(int)R[Rn] * (long)(int)R[Rm];
									// The 64-bit signed product splits into RdLo and RdHi.
									// Example: -1 * 2 = -2 gives RdLo 0xFFFFFFFE and RdHi
									// 0xFFFFFFFF.
									R[RdLo] = (uint)signedResult;
									R[RdHi] = (uint)((ulong)signedResult >> 32);
								}
								else if (op == 1 && op2 == 15)
								{
									// SDIV
									R[RdHi] = (uint)((int)R[Rn] / (int)R[Rm]);
								}
								else if (op == 2 && op2 == 0)
								{
									// UMULL
									result = (ulong)R[Rn] * (ulong)R[Rm];
									R[RdLo] = (uint)result;
									R[RdHi] = (uint)(result >> 32);
								}
								else if (op == 3 && op2 == 15)
								{
									// UDIV
									R[RdHi] = R[Rn] / R[Rm];
								}
								else if (op == 4 && op2 == 0)
								{
									// SMLAL
									signedResult = (long)(int)R[Rn] * (long)(int)R[Rm] + (long)((ulong)R[RdHi] << 32 | R[RdLo]);
									// Accumulates into RdHi:RdLo read as one 64-bit value before
									// either half is written.
									R[RdLo] = (uint)signedResult;
									R[RdHi] = (uint)((ulong)signedResult >> 32);
								}
								else if (op == 4 && (op2 == 10 || op2 == 9))
								{
									// SMLAL<x><y>
									bool nHigh = (instruction & 0x20) >> 5 == 1;
									bool mHigh = (instruction & 0x10) >> 4 == 1;
									u0 = R[Rn] & 0xFFFF;
									u1 = R[Rm] & 0xFFFF;
									if (nHigh)
										u0 = R[Rn] >> 16;
									if (mHigh)
										u1 = R[Rm] >> 16;
									signedResult = (long)(int)u0 * (long)(int)u1 + (long)((ulong)R[RdHi] << 32 | R[RdLo]);
									R[RdLo] = (uint)signedResult;
									R[RdHi] = (uint)((ulong)signedResult >> 32);
								}
								else if (op == 4 && (op2 & 14) == 12)
								{
									// SMLALD
									bool swap = (instruction & 0x10) >> 4 == 1;
									u1 = R[Rm];
									if (swap)
										u1 = R[Rm] >> 16 | R[Rm] << 16;
									signedResult = (long)(int)(R[Rn] & 0xFFFF) * (long)(int)(u1 & 0xFFFF) & 0xFFFF;
									signedResult += (long)(int)(R[Rn] >> 16) * (long)(int)(u1 >> 16) & 0xFFFF;
									signedResult += (long)((ulong)R[RdHi] << 32 | R[RdLo]);
									R[RdLo] = (uint)signedResult;
									R[RdHi] = (uint)((ulong)signedResult >> 32);
								}
								else if (op == 5 && (op2 & 14) == 12)
								{
									// SMLSLD
									bool swap = (instruction & 0x10) >> 4 == 1;
									u1 = R[Rm];
									if (swap)
										u1 = R[Rm] >> 16 | R[Rm] << 16;
									signedResult = (long)(int)(R[Rn] & 0xFFFF) * (long)(int)(u1 & 0xFFFF) & 0xFFFF;
									signedResult -= (long)(int)(R[Rn] >> 16) * (long)(int)(u1 >> 16) & 0xFFFF;
									signedResult += (long)((ulong)R[RdHi] << 32 | R[RdLo]);
									R[RdLo] = (uint)signedResult;
									R[RdHi] = (uint)((ulong)signedResult >> 32);
								}
								else if (op == 6 && op2 == 6)
								{
									// UMAAL
									result = (ulong)R[Rn] * (ulong)R[Rm] + R[RdHi] + R[RdLo];
									// Both 32-bit addends fit: (2^32 - 1)^2 + 2(2^32 - 1) = 2^64 -
									// 1, so the ulong sum never wraps.
									R[RdLo] = (uint)result;
									R[RdHi] = (uint)(result >> 32);
								}
								else if (op == 6 && op2 == 0)
								{
									// UMLAL
									result = (ulong)R[Rn] * (ulong)R[Rm] + ((ulong)R[RdHi] << 32 | R[RdLo]);
									// Adds the product to RdHi:RdLo read as one 64-bit value
									// before either half is written.
									R[RdLo] = (uint)result;
									R[RdHi] = (uint)(result >> 32);
								}
								else
									throw new InvalidInstructionException();
                                #endregion
							}
							else
								throw new InvalidInstructionException();
						}
						else if ((instruction & 0xFE000000) == 0xF8000000)
						{
                            #region Load and store single data item
							// Bit 24 selects sign extension, bits 22 and 21 the size (byte,
							// halfword, word), bit 20 load or store; bits 23 and 11 to 8 choose
							// the addressing form below.
							uint signExtend = instruction & 0x01000000;
							Rt = (instruction & 0xF000) >> 12;
							opcode = (instruction & 0x00600000) >> 21;
							uint load = instruction & 0x00100000;
							Rn = (instruction & 0xF0000) >> 16;
							address = 0;
							writebackAddress = 0;
							writeback = false;
							// Rn 15 together with the load bit is the literal form, and bit 23
							// selects whether the 12-bit offset is added or subtracted. The base
							// is Align(PC, 4), as for the 16-bit literal load.
							if ((instruction & 0x001F0000) == 0x001F0000)
							{
								// literal
								offset = instruction & 0xFFF;
								// A clear bit 23 makes the offset negative in two's complement, so
								// the addition below subtracts. Example: offset 8 becomes
								// 0xFFFFFFF8.
								if ((instruction & 0x00800000) == 0)
									offset = (uint)(-(long)offset);
								address = (PC & 0xFFFFFFFC) + offset;
							}
							else if ((instruction & 0x00800000) == 0x00800000)
							{
								// positive 12 bit immediate
								offset = instruction & 0xFFF;
								address = R[Rn] + offset;
							}
							else if ((instruction & 0xF00) == 0xC00)
							{
								// negative 8 bit immediate
								imm8 = instruction & 0xFF;
								address = R[Rn] - imm8;
							}
							else if ((instruction & 0xF00) == 0xE00)
							{
								// unprivileged
								imm8 = instruction & 0xFF;
								// Handled as an ordinary positive 8-bit offset.
								address = R[Rn] + imm8;
							}
							else if ((instruction & 0xD00) == 0x900)
							{
								// post-indexed
								imm8 = instruction & 0xFF;
								// Post-indexed: the access uses R[Rn] unchanged and the base then
								// moves by imm8, added when bit 9 is set and subtracted otherwise.
								// Example: LDR R0, [R1], #4 reads at R1 and leaves R1 + 4.
								if ((instruction & 0x200) == 0)
									imm8 = (uint)(-(long)imm8);
								address = R[Rn];
								writebackAddress = address + imm8;
								writeback = true;
							}
							else if ((instruction & 0xD00) == 0xD00)
							{
								// pre-indexed
								imm8 = instruction & 0xFF;
								// Pre-indexed with writeback: the access and the new base both use
								// R[Rn] plus or minus imm8.
								if ((instruction & 0x200) == 0)
									imm8 = (uint)(-(long)imm8);
								address = R[Rn] + imm8;
								writebackAddress = address;
								writeback = true;
							}
							else if ((instruction & 0xFC0) == 0)
							{
								// register offset
								Rm = instruction & 0xF;
								shiftN = (instruction & 0x30) >> 4;
								// Rm shifted left by 0 to 3 is added to the base. Example: shift 2
								// turns an index in Rm into a word offset.
								address = R[Rn] + (R[Rm] << (int)shiftN);
							}
							else
								throw new InvalidInstructionException();

							// Size code 3 is rejected for both loads and stores.
							if (load == 0)
							{
								switch (opcode)
								{
									case 0:
										// STRB
										MemWrite((byte)R[Rt], address);
										break;
									case 1:
										// STRH
										MemWrite((ushort)R[Rt], address);
										break;
									case 2:
										// STR
										MemWrite(R[Rt], address);
										break;
									case 3:
										throw new InvalidInstructionException();
								}
							}
							else
							{
								switch (opcode)
								{
									case 0:
										// LDRB, LDRSB
										if (signExtend == 0)
											R[Rt] = MemReadByte(address);
										else
											R[Rt] = (uint)(sbyte)MemReadByte(address);
										break;
									case 1:
										// LDRH, LDRSH
										if (signExtend == 0)
											R[Rt] = MemReadHalfWord(address);
										else
											R[Rt] = (uint)(short)MemReadHalfWord(address);
										break;
									case 2:
										// LDR
										R[Rt] = MemReadWord(address);
										break;
									case 3:
										throw new InvalidInstructionException();
								}
							}
							// Writeback follows the access, so when Rt equals Rn the updated base
							// replaces the loaded value.
							if (writeback)
								R[Rn] = writebackAddress;
                            #endregion
						}
						else if ((instruction & 0xFE400000) == 0xE8400000)
						{
                            #region Load and store dual, exclusive
							Rn = (instruction & 0xF0000) >> 16;
							Rt = (instruction & 0xF000) >> 12;
							Rt2 = (instruction & 0xF00) >> 8;
							// Bit 24 (P) applies the offset before the access, bit 23 (U) sets its
							// sign and bit 21 (W) requests writeback; post-indexed forms access at
							// the base and adjust only when writing back. Example: STRD R2, R3,
							// [SP, #-8]! stores R2 at SP - 8 and R3 at SP - 4, then sets SP to SP
							// - 8.
							if ((instruction & 0x01200000) != 0)
							{
								// LDRD, STRD immediate
								writeback = (instruction & 0x200000) == 0x200000;
								imm = (instruction & 0xFF) << 2;
								address = R[Rn];
								if ((instruction & 0x01800000) == 0x01800000)
									address += imm;
								else if ((instruction & 0x01800000) == 0x01000000)
									address -= imm;
								if ((instruction & 0x00100000) != 0)
								{
									R[Rt] = MemReadWord(address);
									R[Rt2] = MemReadWord(address + 4);
								}
								else
								{
									MemWrite(R[Rt], address);
									MemWrite(R[Rt2], address + 4);
								}
								if (writeback)
								{
									if ((instruction & 0x01800000) == 0x00800000)
										address += imm;
									else if ((instruction & 0x01800000) == 0)
										address -= imm;
									R[Rn] = address;
								}
							}
							else if ((instruction & 0x00800000) == 0)
							{
								// load/store exclusive, no effect
							}
							else
							{
								throw new InvalidInstructionException();
							}
                            #endregion
						}
						else if ((instruction & 0xFE400000) == 0xE8000000)
						{
                            #region Load and store multiple
							Rn = (instruction & 0xF0000) >> 16;
							uint increment = instruction & 0x00800000;
							writeback = (instruction & 0x00200000) != 0;
							// Accepted only when bits 24 and 23 differ: bit 23 alone is increment
							// after, bit 24 alone decrement before.
							if ((instruction & 0x01000000) >> 1 != increment)
							{
								// The mask drops bit 13, so SP is never loaded or stored from the
								// list.
								regSelect = instruction & 0xDFFF;
								address = R[Rn];
								if ((instruction & 0x00100000) != 0)
								{
									// Decrement-before walks from R15 down with pre-decrement, so
									// the lowest register still ends at the lowest address, the
									// layout increment-after reads upward. Example: STMDB SP!,
									// {R4, LR} puts LR at SP - 4 and R4 at SP - 8, and LDMIA from
									// there restores both.
									if (increment == 0)
									{
										// LDMDB
										for (int reg = 15; reg >= 0; reg--)
										{
											if ((regSelect & 0x8000) != 0)
											{
												address -= 4;
												R[reg] = MemReadWord(address);
											}
											regSelect <<= 1;
										}
									}
									else
									{
										// LDMIA
										for (int reg = 0; reg <= 15; reg++)
										{
											if ((regSelect & 0x1) == 1)
											{
												R[reg] = MemReadWord(address);
												address += 4;
											}
											regSelect >>= 1;
										}
									}
								}
								else
								{
									if (increment == 0)
									{
										// STMDB
										for (int reg = 15; reg >= 0; reg--)
										{
											if ((regSelect & 0x8000) != 0)
											{
												address -= 4;
												MemWrite(R[reg], address);
											}
											regSelect <<= 1;
										}
									}
									else
									{
										// STMIA
										for (int reg = 0; reg <= 15; reg++)
										{
											if ((regSelect & 0x1) == 1)
											{
												MemWrite(R[reg], address);
												address += 4;
											}
											regSelect >>= 1;
										}
									}
								}
								if (writeback)
									R[Rn] = address;
							}
							else
							{
								throw new InvalidInstructionException();
							}
                            #endregion
						}
						else if ((instruction & 0xF8008000) == 0xF0008000)
						{
                            #region Branches and miscellaneous control
							// S, bit 26, is the sign of the branch offset.
							S = (instruction & 0x04000000) >> 26;
							if ((instruction & 0xD000) == 0x9000)
							{
								// B (unconditional)
								offset = ((instruction & 0x7FF) << 1) + ((instruction & 0x03FF0000) >> 4);
								// The 25-bit offset is S:I1:I2:imm10:imm11:0 with I1 = NOT(J1 XOR
								// S) and I2 = NOT(J2 XOR S); the code copies J1 and J2 into bits
								// 23 and 22 when S is 1 and their inverses when S is 0. Example:
								// 0xF000B800 has S 0 with J1 and J2 set, so the offset is 0 and
								// the target is the address after the instruction.
								if (S != 0)
									offset |= 0xFF000000 + ((instruction & 0x2000) << 10) + ((instruction & 0x800) << 11);
								else
									offset |= ((~instruction & 0x2000) << 10) + ((~instruction & 0x800) << 11);
								PC += offset;
							}
							else if ((instruction & 0xD000) == 0xD000)
							{
								// BL
								offset = ((instruction & 0x7FF) << 1) + ((instruction & 0x03FF0000) >> 4);
								if (S != 0)
									offset |= 0xFF000000 + ((instruction & 0x2000) << 10) + ((instruction & 0x800) << 11);
								else
									offset |= ((~instruction & 0x2000) << 10) + ((~instruction & 0x800) << 11);
								// The return address is PC, already past the 4-byte BL, plus 1 for
								// the Thumb bit; when it is later loaded into PC the loop clears
								// that bit.
								LR = PC + 1;
								PC += offset;
							}
							else if ((instruction & 0xD000) == 0x8000)
							{
								// conditional branch
								cond = (instruction & 0x03C00000) >> 22;
								if (EvaluateCond(cond))
								{
									// The conditional form's offset is S:J2:J1:imm6:imm11:0, with
									// J1 moved to bit 18 and J2 to bit 19, sign-extended from bit
									// 20 for a range of about 1 MiB either way.
									offset = ((instruction & 0x7FF) << 1) + ((instruction & 0x3F0000) >> 4) + ((instruction & 0x2000) << 5) + ((instruction & 0x800) << 8);
									if (S != 0)
										offset |= 0xFFF00000;
									PC += offset;
								}
							}
							else
								throw new InvalidInstructionException();
                            #endregion
						}
						else
							throw new InvalidInstructionException();
					}
					#endregion
				}
			}
			catch (ArgumentOutOfRangeException)
			{
				// Memory range errors from the regions or the fetch queue exception 3. PC already
				// points past the faulting instruction, so that is the address a later exception
				// frame stacks.
				QueueException(3);
				ReportStatus(false, "Invalid memory access at " + PC_Old.ToString("X8"));
			}
			catch (InvalidInstructionException)
			{
				QueueException(3);
				ReportStatus(false, "Invalid instruction encountered at " + PC_Old.ToString("X8"));
			}
			catch (DivideByZeroException)
			{
				QueueException(3);
				ReportStatus(false, "Divide by zero at " + PC_Old.ToString("X8"));
			}
			catch (Exception ex)
			{
				// Unexpected exceptions halt the core as the loop's own handler does; PC has
				// already moved past the instruction.
				run = 0;
				internalPeripherals.SetSysTick();
				ReportStatus(false, "Internal error occurred. PC=" + PC_Old.ToString("X8") + ". " + ex.ToString());
				if (CpuSuspended != null)
					CpuSuspended(this, new SuspendEventArgs(SuspendType.Suspended));
			}

			// Advances the IT state after each instruction except the IT itself, whether or not
			// the condition passed: the last one clears it, otherwise bits 7 to 5 stay and bits 3
			// to 0 shift into bits 4 to 1. Example: ITE EQ, 0xBF0C, loads 0x0C; after the first
			// instruction it becomes 0x18, condition 1 (not equal) with mask 1000, and after the
			// second it is 0.
			if (!startItBlock && IsInItBlock)
			{
				if (IsLastInItBlock)
					ITSTATE = 0;
				else
					ITSTATE = (ITSTATE & 0xe0) + ((ITSTATE & 0x0f) << 1);
			}

			startItBlock = false;
		}

		#region Shift and saturate helpers
		/// <summary>
		/// n is 1 to 33 here; 0 is rejected. Shifting in 64 bits leaves the last bit shifted out at
		/// bit 32, the carry. Example: 0x80000001 by 1 gives 0x00000002 and C 1; by 33 both are 0.
		/// </summary>
		private Tuple<uint, uint> LSL_C(uint x, uint n)
		{
			if (n == 0)
				throw new InvalidInstructionException();
			ulong extended = x;
			extended <<= (int)n;
			uint result = (uint)extended;
			uint carry = (uint)(extended >> 32) & 1;
			return new Tuple<uint, uint>(result, carry);
		}

		/// <summary>
		/// The carry is bit n - 1 of x. For n 32 the result is 0 and C is bit 31; for 33 both are
		/// 0.
		/// </summary>
		private Tuple<uint, uint> LSR_C(uint x, uint n)
		{
			if (n == 0)
				throw new InvalidInstructionException();
			ulong extended = x;
			uint result = (uint)(extended >> (int)n);
			uint carry = (uint)(extended >> (int)n - 1) & 1;
			return new Tuple<uint, uint>(result, carry);
		}

		/// <summary>
		/// Shifting the sign-extended long copies bit 31 into every vacated bit. Example:
		/// 0x80000000 by 33 gives 0xFFFFFFFF with C 1.
		/// </summary>
		private Tuple<uint, uint> ASR_C(uint x, uint n)
		{
			if (n == 0)
				throw new InvalidInstructionException();
			ulong extended = (ulong)((long)(int)x >> (int)n);
			uint result = (uint)extended;
			uint carry = (uint)((long)(int)x >> (int)n - 1) & 1;
			return new Tuple<uint, uint>(result, carry);
		}

		/// <summary>
		/// Amount 0 returns x unchanged instead of reaching the _C helper, which rejects 0; the
		/// same holds for LSR and ASR below.
		/// </summary>
		private uint LSL(uint x, uint n)
		{
			uint result;
			if (n == 0)
				result = x;
			else
				result = LSL_C(x, n).Item1;
			return result;
		}

		private uint LSR(uint x, uint n)
		{
			uint result;
			if (n == 0)
				result = x;
			else
				result = LSR_C(x, n).Item1;
			return result;
		}

		private uint ASR(uint x, uint n)
		{
			uint result;
			if (n == 0)
				result = x;
			else
				result = ASR_C(x, n).Item1;
			return result;
		}

		private Tuple<uint, uint> ROR_C(uint x, uint n)
		{
			// Rotates by combining a right and a left shift; n 0 gives LSR(x, 0) = x and LSL(x,
			// 32) = 0, leaving x. The carry is the new bit 31. Example: 0x00000001 by 1 gives
			// 0x80000000 and C 1.
			uint result = LSR(x, n) | LSL(x, 32 - n);
			uint carry = (result & 0x80000000) >> 31;
			return new Tuple<uint, uint>(result, carry);
		}

		private Tuple<uint, uint> ROL_C(uint x, uint n)
		{
			// Mirror of ROR_C, with the carry taken from bit 0 of the result.
			uint result = LSL(x, n) | LSR(x, 32 - n);
			uint carry = result & 1;
			return new Tuple<uint, uint>(result, carry);
		}

		private Tuple<uint, uint> RRX_C(uint x, uint C_in)
		{
			uint result = C_in << 31 | x >> 1;
			uint carry = x & 1;
			return new Tuple<uint, uint>(result, carry);
		}

		private uint ROR(uint x, uint n)
		{
			return ROR_C(x, n).Item1;
		}

		private uint ROL(uint x, uint n)
		{
			return ROL_C(x, n).Item1;
		}

		private uint RRX(uint x, uint C_in)
		{
			return RRX_C(x, C_in).Item1;
		}

		/// <summary>
		/// An immediate amount of 0 means 32 for LSR and ASR, and ROR by 0 is RRX by 1, while LSL
		/// by 0 stays 0. Any type above 3 is rejected.
		/// </summary>
		private Tuple<SRType, uint> DecodeImmShift(uint type, uint imm5)
		{
			SRType shift_t;
			uint shift_n;
			switch (type)
			{
				case 0:
					shift_t = SRType.SRType_LSL;
					shift_n = imm5;
					break;
				case 1:
					shift_t = SRType.SRType_LSR;
					shift_n = imm5;
					if (imm5 == 0)
						shift_n = 32;
					break;
				case 2:
					shift_t = SRType.SRType_ASR;
					shift_n = imm5;
					if (imm5 == 0)
						shift_n = 32;
					break;
				case 3:
					if (imm5 == 0)
					{
						shift_t = SRType.SRType_RRX;
						shift_n = 1;
					}
					else
					{
						shift_t = SRType.SRType_ROR;
						shift_n = imm5;
					}
					break;
				default:
					throw new InvalidInstructionException();
			}
			return new Tuple<SRType, uint>(shift_t, shift_n);
		}

		/// <summary>
		/// Register-controlled types map straight to LSL, LSR, ASR and ROR; type 3 is never RRX
		/// here.
		/// </summary>
		private SRType DecodeRegShift(uint type)
		{
			SRType shift_t;
			switch (type)
			{
				case 0:
					shift_t = SRType.SRType_LSL;
					break;
				case 1:
					shift_t = SRType.SRType_LSR;
					break;
				case 2:
					shift_t = SRType.SRType_ASR;
					break;
				case 3:
					shift_t = SRType.SRType_ROR;
					break;
				default:
					throw new InvalidInstructionException();
			}
			return shift_t;
		}

		/// <summary>
		/// An amount of 0, which a register shift may give, passes the value and the carry
		/// through. Register amounts reach 255: past 32 LSL, LSR and ASR give what 33 gives, and
		/// ROR rotates by the amount modulo 32.
		/// </summary>
		private Tuple<uint, uint> Shift_C(uint value, SRType type, uint amount, uint carry_in)
		{
			// Capping LSL, LSR and ASR at 33 keeps the count below 64, where C# masks a ulong
			// shift count to its low six bits; 33 already gives the fully shifted-out result. ROR
			// uses amount modulo 32, so 32 or 64 rotate by 0 and return bit 31 of the value as C.
			uint result, carry_out;
			Tuple<uint, uint> shifted;
			if (amount == 0)
				return new Tuple<uint, uint>(value, carry_in);
			switch (type)
			{
				case SRType.SRType_None:
					result = value;
					carry_out = carry_in;
					break;
				case SRType.SRType_LSL:
					shifted = LSL_C(value, Math.Min(amount, 33u));
					result = shifted.Item1;
					carry_out = shifted.Item2;
					break;
				case SRType.SRType_LSR:
					shifted = LSR_C(value, Math.Min(amount, 33u));
					result = shifted.Item1;
					carry_out = shifted.Item2;
					break;
				case SRType.SRType_ASR:
					shifted = ASR_C(value, Math.Min(amount, 33u));
					result = shifted.Item1;
					carry_out = shifted.Item2;
					break;
				case SRType.SRType_ROR:
					shifted = ROR_C(value, amount % 32);
					result = shifted.Item1;
					carry_out = shifted.Item2;
					break;
				case SRType.SRType_RRX:
					shifted = RRX_C(value, carry_in);
					result = shifted.Item1;
					carry_out = shifted.Item2;
					break;
				default:
					throw new InvalidInstructionException();
			}
			return new Tuple<uint, uint>(result, carry_out);
		}

		/// <summary>
		/// Value-only form for callers that ignore the shifter carry.
		/// </summary>
		private uint Shift(uint value, SRType type, uint amount, uint carry_in)
		{
			return Shift_C(value, type, amount, carry_in).Item1;
		}

		/// <summary>
		/// Clamps i to -2^(n-1) through 2^(n-1) - 1, keeps the low n bits and reports whether
		/// clamping happened. Example: n 8 with 200 gives 0x7F and true, with -200 gives 0x80 and
		/// true. For n 32 no int is outside the range, so it never reports saturation.
		/// </summary>
		private Tuple<uint, bool> SignedSatQ(int i, uint n)
		{
			if (n < 1)
				throw new InvalidInstructionException();
			long result = Math.Min(Math.Max((long)i, -(1L << (int)n - 1)), (1L << (int)n - 1) - 1);
			long mask = (1L << (int)n) - 1;
			uint value = (uint)(result & mask);
			bool saturated = i < -(1L << (int)n - 1) || !(i < (1L << (int)n - 1));
			return new Tuple<uint, bool>(value, saturated);
		}

		/// <summary>
		/// Clamps to 2^n - 1 and keeps the low n bits. Example: n 8 with 300 gives 0xFF and true.
		/// </summary>
		private Tuple<uint, bool> UnsignedSatQ(uint i, int n)
		{
			if (n < 1)
				throw new InvalidInstructionException();
			long result = Math.Min((long)Math.Max(i, 0u), (1L << n) - 1);
			long mask = (1L << n) - 1;
			uint value = (uint)(result & mask);
			bool saturated = !((long)i < 1L << n);
			return new Tuple<uint, bool>(value, saturated);
		}

		/// <summary>
		/// imm11to8 is i:imm3. When its top two bits are 0, imm8 is repeated: 0 gives 0x000000XY, 1
		/// 0x00XY00XY, 2 0xXY00XY00 and 3 0xXYXYXYXY. Otherwise 1:imm8[6:0] is rotated right by
		/// i:imm3:imm8[7], which is 8 to 31. Example: imm11to8 4 with imm8 0x80 rotates 0x80 by 9,
		/// giving 0x40000000.
		/// </summary>
		private uint ThumbExpandImmWithC(uint imm11to8, uint imm8, bool setcarry)
		{
			if (imm11to8 >> 2 == 0)
			{
				if (imm11to8 == 0)
					return imm8;
				else if (imm11to8 == 1)
					return (imm8 << 16) + imm8;
				else if (imm11to8 == 2)
					return (imm8 << 24) + (imm8 << 8);
				else
					return (imm8 << 24) + (imm8 << 16) + (imm8 << 8) + imm8;
			}
			else
			{
				uint unrotated = 0x80 + (imm8 & 0x7F);
				int rotation = ((int)imm11to8 << 1) + (int)(imm8 >> 7);
				uint value = unrotated >> rotation | unrotated << 32 - rotation;
				// Only rotated constants change C, to bit 31 of the result; replicated ones leave
				// it.
				if (setcarry)
					flagC = value >> 31;
				return value;
			}
		}
		#endregion

		/// <summary>
		/// Full-descending stack: Pop reads at SP then raises SP by 4, Push lowers SP by 4 then
		/// writes, so each undoes the other.
		/// </summary>
		private uint Pop()
		{
			uint val = MemReadWord(SP);
			SP += 4;
			return val;
		}

		private void Push(uint val)
		{
			SP -= 4;
			MemWrite(val, SP);
		}

		/// <summary>
		/// Every access routes by the top three address bits to a region, which receives the full
		/// address and does its own range checks.
		/// </summary>
		public byte MemReadByte(uint address)
		{
			return memoryMap[address >> 29].MemReadByte(address);
		}

		public ushort MemReadHalfWord(uint address)
		{
			return memoryMap[address >> 29].MemReadHalfWord(address);
		}

		public uint MemReadWord(uint address)
		{
			return memoryMap[address >> 29].MemReadWord(address);
		}

		/// <summary>
		/// The overload is chosen by the static type of val, so call sites cast to byte or ushort
		/// to get a narrower write. Arguments run value then address, the reverse of the region's
		/// MemWrite.
		/// </summary>
		public void MemWrite(uint val, uint address)
		{
			memoryMap[address >> 29].MemWrite(address, val);
		}

		public void MemWrite(byte val, uint address)
		{
			memoryMap[address >> 29].MemWrite(address, val);
		}

		public void MemWrite(ushort val, uint address)
		{
			memoryMap[address >> 29].MemWrite(address, val);
		}
	}
}
