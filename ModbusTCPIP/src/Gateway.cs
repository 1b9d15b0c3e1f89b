/*
 * Keeps the memory behind the Modbus server as four address-keyed tables (input and output coils,
 * input and output registers) and answers the server's requests against them. Read, Write, Mask
 * and ReadWrite check the request's count and address range. They then pack or unpack bits and
 * big-endian words and return a reply PDU. That PDU is either the function code followed by data,
 * or a two-byte exception reply of the function code plus 128 and an exception code. Addresses
 * that are absent are created with false or 0 the first time a request or GetValue touches them,
 * so the tables grow on demand. SetValue and GetValue give the host program direct access to the
 * same tables the network requests use.
 */
using System;
using System.Collections.Generic;
using static ModbusTCPIP.ModbusServer;

namespace ModbusTCPIP
{
    public class Gateway
    {
        /// <summary>
        /// Upper bounds on the count in one request; the read and write helpers compare count
        /// against these and answer ILLEGAL_DATA_VALUE when it is exceeded.
        /// </summary>
        public const ushort MAX_INPUTS_COILS_IN_READ        = 2000;
        public const ushort MAX_OUTPUTS_COILS_IN_READ       = 2000;
        public const ushort MAX_INPUTS_REGISTERS_IN_READ    = 125;
        public const ushort MAX_OUTPUTS_REGISTERS_IN_READ   = 125;
        public const ushort MAX_OUTPUTS_COILS_IN_WRITE      = 800;
        public const ushort MAX_OUTPUTS_REGISTERS_IN_WRITE  = 100;

        /// <summary>
        /// Sparse tables keyed by Modbus address; an entry exists only after SetValue, GetValue, a
        /// read or a write has touched that address, and it starts as false or 0.
        /// </summary>
        private readonly Dictionary<ushort, bool> InputCoils;
        private readonly Dictionary<ushort, bool> OutputCoils;
        private readonly Dictionary<ushort, ushort> InputRegisters;
        private readonly Dictionary<ushort, ushort> OutputRegisters;

        public Gateway()
        {
            InputCoils = new Dictionary<ushort, bool>();
            OutputCoils = new Dictionary<ushort, bool>();
            InputRegisters = new Dictionary<ushort, ushort>();
            OutputRegisters = new Dictionary<ushort, ushort>();
        }

        /// <summary>
        /// Only the four read function codes are handled; any other code leaves result null, so a
        /// caller must pass one of these. A success reply is function code, byte count, then data.
        /// </summary>
        internal List<byte> Read(ModbusFunctions function, ushort adress, ushort count)
        {
            List<byte> result = null;

            switch (function)
            {
                case ModbusFunctions.READ_OUTPUT_COILS:     result = ReadOutputCoils(adress, count); break;
                case ModbusFunctions.READ_INPUT_COILS:      result = ReadInputCoils(adress, count); break;
                case ModbusFunctions.READ_OUTPUT_REGISTERS: result = ReadOutputRegisters(adress, count); break;
                case ModbusFunctions.READ_INPUT_REGISTERS:  result = ReadInputRegisters(adress, count); break;
            }

            return result;
        }

        /// <summary>
        /// values is the raw 16-bit value field of a single-item request, either a coil state or a
        /// register value.
        /// </summary>
        internal List<byte> Write(ModbusFunctions function, ushort adress, ushort values)
        {
            List<byte> result = null;

            switch (function)
            {
                case ModbusFunctions.WRITE_COIL: result = WriteCoil(adress, values); break;
                case ModbusFunctions.WRITE_REGISTER: result = WriteRegister(adress, values); break;
            }

            return result;
        }

        internal List<byte> Write(ModbusFunctions function, ushort adress, ushort count, byte byteCount, List<byte> values)
        {
            List<byte> result = null;

            // The declared byte count must equal the bytes actually received before any dispatch;
            // for example, byteCount 4 with only 3 data bytes returns function+128 followed by
            // 0x03.
            if (byteCount != values.Count)
                return ExceptionProcess(function, Exception.ILLEGAL_DATA_VALUE);

            switch (function)
            {
                case ModbusFunctions.WRITE_MULTIPLE_COILS:      result = WriteCoils(adress, count, values); break;
                case ModbusFunctions.WRITE_MULTIPLE_REGISTERS:  result = WriteRegisters(adress, count, values); break;
            }

            return result;
        }

        internal List<byte> Mask(ushort adress, ushort andMask, ushort orMask)
        {
            Exception exception = Exception.NO_ERROR;

            if (!Exist(InputCoils, adress, 1))
                exception = Exception.ILLEGAL_DATA_ADDRESS;

            if (exception == Exception.NO_ERROR)
            {
                if (!OutputRegisters.ContainsKey(adress))
                    OutputRegisters.Add(adress, 0);

                // Keeps the bits where andMask is 1 and takes the rest from orMask. Example:
                // current 0x0012, andMask 0x00F2, orMask 0x0025 gives 0x0012 | (0x0025 & 0xFF0D) =
                // 0x0012 | 0x0005 = 0x0017.
                OutputRegisters[adress] = (ushort)((OutputRegisters[adress] & andMask) |
                                                   (orMask & (~andMask)));
                // The success reply echoes the address and both masks exactly as received.
                List<byte> result = new List<byte> { (byte)ModbusFunctions.MASK_WRITE_REGISTER };
                result.AddRange(ToByte(adress));
                result.AddRange(ToByte(andMask));
                result.AddRange(ToByte(orMask));
                return result;
            }

            return ExceptionProcess(ModbusFunctions.MASK_WRITE_REGISTER, exception);
        }

        /// <summary>
        /// The write runs first, so a read of the written registers returns the new values; they
        /// may have changed even when the read part fails and an exception is returned.
        /// </summary>
        internal List<byte> ReadWrite(ushort readAdress, ushort readCount, ushort writeAdress, ushort writeCount, byte byteCount, List<byte> values)
        {
            List<byte> write = Write(ModbusFunctions.WRITE_MULTIPLE_REGISTERS, writeAdress, writeCount, byteCount, values);
            List<byte> read  = Read(ModbusFunctions.READ_OUTPUT_REGISTERS, readAdress, readCount);

            // When both parts succeed, the register read reply is relabelled with the combined
            // function code and returned.
            if (read[0] == (byte)ModbusFunctions.READ_OUTPUT_REGISTERS && write[0] == (byte)ModbusFunctions.WRITE_MULTIPLE_REGISTERS)
            {
                read[0] = (byte)ModbusFunctions.READ_WRITE_REGISTERS;
                return read;
            }

            else if (read[0] != (byte)ModbusFunctions.READ_OUTPUT_REGISTERS)
            {
                // When the read failed, its exception code is kept and only the function byte is
                // changed to the combined code with the high bit set.
                read[0] = (byte)(ModbusFunctions.READ_WRITE_REGISTERS + 128);
                return read;
            }
            else
            {
                // Only the write failed here, so the write's exception code is returned under the
                // combined function code plus 128.
                write[0] = (byte)(ModbusFunctions.READ_WRITE_REGISTERS + 128);
                return write;
            }
        }

        private List<byte> ReadInputCoils(ushort adress, ushort count)
        {
            Exception exception = Exception.NO_ERROR;

            // The checks run in order (zero count, limit, address range), and the first one that
            // fails decides the exception code.
            if (count == 0)
                exception = Exception.ILLEGAL_DATA_VALUE;
            else if (count > MAX_INPUTS_COILS_IN_READ)
                exception = Exception.ILLEGAL_DATA_VALUE;
            else if (!Exist(InputCoils, adress, count))
                exception = Exception.ILLEGAL_DATA_ADDRESS;

            if (exception == Exception.NO_ERROR)
            {
                List<byte> result = new List<byte> { (byte)ModbusFunctions.READ_INPUT_COILS, 0 };
                result.AddRange(ReadGateway(InputCoils, adress, count));
                // The byte count is patched in after packing; for example, 10 coils pack into 2
                // bytes, so result[1] becomes 2.
                result[1] = (byte)(result.Count - 2);
                return result;
            }

            return ExceptionProcess(ModbusFunctions.READ_INPUT_COILS, exception);
        }

        private List<byte> ReadOutputCoils(ushort adress, ushort count)
        {
            Exception exception = Exception.NO_ERROR;

            if (count == 0)
                exception = Exception.ILLEGAL_DATA_VALUE;
            else if (count > MAX_INPUTS_COILS_IN_READ)
                exception = Exception.ILLEGAL_DATA_VALUE;
            else if (!Exist(OutputCoils, adress, count))
                exception = Exception.ILLEGAL_DATA_ADDRESS;

            if (exception == Exception.NO_ERROR)
            {
                List<byte> result = new List<byte> { (byte)ModbusFunctions.READ_OUTPUT_COILS, 0 };
                result.AddRange(ReadGateway(OutputCoils, adress, count));
                result[1] = (byte)(result.Count - 2);
                return result;
            }

            return ExceptionProcess(ModbusFunctions.READ_OUTPUT_COILS, exception);
        }

        private List<byte> ReadInputRegisters(ushort adress, ushort count)
        {
            Exception exception = Exception.NO_ERROR;

            if (count == 0)
                exception = Exception.ILLEGAL_DATA_VALUE;
            else if (count > MAX_INPUTS_REGISTERS_IN_READ)
                exception = Exception.ILLEGAL_DATA_VALUE;
            else if (!Exist(InputRegisters, adress, count))
                exception = Exception.ILLEGAL_DATA_ADDRESS;

            if (exception == Exception.NO_ERROR)
            {
                List<byte> result = new List<byte> { (byte)ModbusFunctions.READ_INPUT_REGISTERS, 0 };
                result.AddRange(ReadGateway(InputRegisters, adress, count));
                // Each register adds two bytes, so 125 registers give a byte count of 250, which
                // still fits in one byte.
                result[1] = (byte)(result.Count - 2);
                return result;
            }

            return ExceptionProcess(ModbusFunctions.READ_INPUT_REGISTERS, exception);
        }

        private List<byte> ReadOutputRegisters(ushort adress, ushort count)
        {
            Exception exception = Exception.NO_ERROR;

            if(count==0)
                exception = Exception.ILLEGAL_DATA_VALUE;
            else if (count > MAX_INPUTS_REGISTERS_IN_READ)
                exception = Exception.ILLEGAL_DATA_VALUE;
            else if (!Exist(OutputRegisters, adress, count))
                exception = Exception.ILLEGAL_DATA_ADDRESS;

            if (exception == Exception.NO_ERROR)
            {
                List<byte> result = new List<byte> { (byte)ModbusFunctions.READ_OUTPUT_REGISTERS, 0 };
                result.AddRange(ReadGateway(OutputRegisters, adress, count));
                result[1] = (byte)(result.Count - 2);
                return result;
            }

            return ExceptionProcess(ModbusFunctions.READ_OUTPUT_REGISTERS, exception);
        }

        private List<byte> WriteCoil(ushort adress, ushort val)
        {
            Exception exception = Exception.NO_ERROR;
            List<byte> value = ToByte(val);

            // ToByte puts the high byte first, so only 0xFF00 (on) or 0x0000 (off) passes. For
            // example, 0xFF00 becomes [255, 0] and is accepted, while 0x0001 becomes [0, 1] and is
            // rejected.
            if ((value[0] != 0 && value[0] != 255) || (value[1] != 0))
                exception = Exception.ILLEGAL_DATA_VALUE;
            else if (!Exist(OutputCoils, adress, 1))
                exception = Exception.ILLEGAL_DATA_ADDRESS;

            if (exception == Exception.NO_ERROR)
            {
                // 255 is turned into 1 so that bit 0 is set, which is the bit WriteGateway reads
                // for the first coil.
                if (value[0] == 255)
                    value[0] = 1;

                WriteGateway(OutputCoils, adress, 1, new List<byte> { value[0] });
                List<byte> result = new List<byte> { (byte)ModbusFunctions.WRITE_COIL };
                result.AddRange(ToByte(adress));
                // The reply echoes the request, including the original 0xFF00 or 0x0000 value.
                result.AddRange(ToByte(val));
                return result;
            }

            return ExceptionProcess(ModbusFunctions.WRITE_COIL, exception);
        }

        private List<byte> WriteRegister(ushort adress, ushort value)
        {
            Exception exception = Exception.NO_ERROR;

            // Any 16-bit value is accepted for a single register; only the address range is
            // checked.
            if (!Exist(OutputRegisters, adress, 1))
                exception = Exception.ILLEGAL_DATA_ADDRESS;

            if (exception == Exception.NO_ERROR)
            {
                WriteGateway(OutputRegisters, adress, 1, ToByte(value));
                List<byte> result = new List<byte> { (byte)ModbusFunctions.WRITE_REGISTER };
                result.AddRange(ToByte(adress));
                result.AddRange(ToByte(value));
                return result;
            }

            return ExceptionProcess(ModbusFunctions.WRITE_REGISTER, exception);
        }

        private List<byte> WriteCoils(ushort adress, ushort count, List<byte> values)
        {
            Exception exception = Exception.NO_ERROR;

            if (count == 0)
                exception = Exception.ILLEGAL_DATA_VALUE;
            else if (count > MAX_OUTPUTS_COILS_IN_WRITE)
                exception = Exception.ILLEGAL_DATA_VALUE;
            else if (values.Count < (count + 7) / 8)
                exception = Exception.ILLEGAL_DATA_VALUE;
            else if (!Exist(OutputCoils, adress, count))
                exception = Exception.ILLEGAL_DATA_ADDRESS;

            if (exception == Exception.NO_ERROR)
            {
                // The reply carries only the start address and count, not the data written.
                WriteGateway(OutputCoils, adress, count, values);
                List<byte> result = new List<byte> { (byte)ModbusFunctions.WRITE_MULTIPLE_COILS };
                result.AddRange(ToByte(adress));
                result.AddRange(ToByte(count));
                return result;
            }

            return ExceptionProcess(ModbusFunctions.WRITE_MULTIPLE_COILS, exception);
        }

        private List<byte> WriteRegisters(ushort adress, ushort count, List<byte> values)
        {
            Exception exception = Exception.NO_ERROR;

            if (count == 0)
                exception = Exception.ILLEGAL_DATA_VALUE;
            else if (count > MAX_OUTPUTS_REGISTERS_IN_WRITE)
                exception = Exception.ILLEGAL_DATA_VALUE;
            else if (values.Count < count * 2)
                exception = Exception.ILLEGAL_DATA_VALUE;
            else if (!Exist(OutputRegisters, adress, count))
                exception = Exception.ILLEGAL_DATA_ADDRESS;

            if (exception == Exception.NO_ERROR)
            {
                WriteGateway(OutputRegisters, adress, count, values);
                List<byte> result = new List<byte> { (byte)ModbusFunctions.WRITE_MULTIPLE_REGISTERS };
                result.AddRange(ToByte(adress));
                result.AddRange(ToByte(count));
                return result;
            }

            return ExceptionProcess(ModbusFunctions.WRITE_MULTIPLE_REGISTERS, exception);
        }

        /// <summary>
        /// This only checks the range: it is false when the run would pass 65535, and the table
        /// contents are never consulted. The sum is computed as int, so it does not wrap; for
        /// example, address 65530 with count 10 gives 65539 and fails.
        /// </summary>
        private bool Exist<T>(Dictionary<ushort, T> dct, ushort adress, ushort count)
        {
            if (adress + count - 1 > ushort.MaxValue)
                return false;

            return true;
        }

        private List<byte> ExceptionProcess(ModbusFunctions function, Exception exception)
        {
            // Example: a register read failing with ILLEGAL_DATA_ADDRESS gives [0x83, 0x02].
            return new List<byte> { (byte)((byte)function + 128), (byte)exception };
        }

        /// <summary>
        /// Packs coils least significant bit first: the first address goes to bit 0 of the first
        /// byte, and the last byte is zero-padded. Example: 10 coils with only the first and tenth
        /// on give [0x01, 0x02].
        /// </summary>
        private List<byte> ReadGateway(Dictionary<ushort, bool> dct, ushort adress, ushort count)
        {
            List<byte> result = new List<byte>();
            byte res = 0;
            byte i = 0;

            for (int j = 0; j < count; j++)
            {
                if (!dct.ContainsKey((ushort)(adress + j)))
                    dct.Add((ushort)(adress + j), false);

                if (dct[(ushort)(adress + j)])
                    res |= (byte)(1 << i);

                // Once bit 7 is filled, the byte is flushed and packing restarts at bit 0 of a
                // fresh byte.
                if (i == 7)
                {
                    result.Add(res);
                    res = 0;
                    i = 0;
                }
                else
                    i++;
            }

            // A non-zero bit index means a partly filled byte is still pending, so it is added;
            // when count is a multiple of 8, nothing extra is added.
            if (i != 0)
                result.Add(res);

            return result;
        }

        private List<byte> ReadGateway(Dictionary<ushort, ushort> dct, ushort adress, ushort count)
        {
            List<byte> result = new List<byte>();

            for (int i = 0; i < count; i++)
            {
                if (!dct.ContainsKey((ushort)(adress + i)))
                    dct.Add((ushort)(adress + i), 0);

                // Each register is emitted high byte first.
                result.AddRange(ToByte(dct[(ushort)(adress + i)]));
            }

            return result;
        }

        /// <summary>
        /// Записывает информацию бит (1/0) в Dictionary
        /// </summary>
        /// <param name="dct">Ссылка на Dictionary, экземпляр внутри класса</param>
        /// <param name="adress">Начальный адрес для записи</param>
        /// <param name="count">Количество ячеек для записи</param>
        /// <param name="values">Списко битов</param>
        private void WriteGateway(Dictionary<ushort, bool> dct, ushort adress, ushort count, List<byte> values)
        {
            // j indexes the source byte and i the bit within it, mirroring the layout of the
            // bit-packing ReadGateway; the caller has checked that values covers count bits.
            ushort j = 0;
            byte i = 0;

            for (int f = 0; f < count; f++)
            {
                if (!dct.ContainsKey((ushort)(adress + f)))
                    dct.Add((ushort)(adress + f), false);

                if (((values[j] >> i) & 1) == 1)
                    dct[(ushort)(adress + f)] = true;
                else
                {
                    dct[(ushort)(adress + f)] = false;
                }

                // After bit 7 the next coil is read from bit 0 of the next byte.
                if (i == 7)
                {
                    j++;
                    i = 0;
                }
                else
                    i++;
            }
        }

        /// <summary>
        /// Each pair of bytes forms one register, high byte first; for example, [0x12, 0x34]
        /// becomes 0x12 * 256 + 0x34 = 0x1234.
        /// </summary>
        private void WriteGateway(Dictionary<ushort, ushort> dct, ushort adress, ushort count, List<byte> values)
        {
            ushort j = 0;

            for (int f = 0; f < count; f++)
            {
                if (!dct.ContainsKey((ushort)(adress + f)))
                    dct.Add((ushort)(adress + f), 0);

                dct[(ushort)(adress + f)] = ToUshort(values[j], values[j + 1]);

                j += 2;
            }
        }

        /// <summary>
        /// Splits a word high byte first, so 0x1234 becomes [0x12, 0x34]. It is used both to build
        /// replies and for WriteCoil's value check.
        /// </summary>
        internal static List<byte> ToByte(ushort value)
        {
            return new List<byte> { (byte)(value >> 8), (byte)(value & 255) };
        }

        /// <summary>
        /// These values go into the second byte of exception replies. NO_ERROR serves only as a
        /// "nothing failed" marker: this class builds an exception reply only for the other values.
        /// </summary>
        internal enum Exception : int
        {
            NO_ERROR = 0x00,
            ILLEGAL_FUNCTION = 0x01,
            ILLEGAL_DATA_ADDRESS = 0x02,
            ILLEGAL_DATA_VALUE = 0x03,
            SLAVE_DEVICE_FAILURE = 0x04,
            ACKNOLEDGE = 0x05,
            SLAVE_DEVICE_BUSY = 0x06,
            NEGATIVE_ACKNOLEDGE = 0x07,
            MEMORY_PARITY_ERROR = 0x08,
            GATEWAY_PATH_UNAVAILABLE = 0x0A,
            GATEWAY_TARGET_DEVICE_FAILED_TO_RESPOND = 0x0B,
            EXTENDED_EXCEPTION_RESPONSE = 0xFF
        }

        /// <summary>
        /// Private selector that maps the public IOEnum and TypeEnum pair onto one of the four
        /// tables.
        /// </summary>
        private enum IOType
        {
            InputCoils,
            OutputCoils,
            InputRegisters,
            OutputRegisters,
        }

        /// <summary>
        /// Устанавливает значение в Dictionary
        /// </summary>
        /// <param name="ioEnum">Input/Output</param>
        /// <param name="adress">Адрес</param>
        /// <param name="value">Значение</param>
        public void SetValue(Type.IOEnum ioEnum, Type.TypeEnum typeEnum, ushort adress, object value)
        {
            // TypeBool selects a coil table and every other TypeEnum selects a register table. An
            // IOEnum that is neither Output nor Input changes nothing.
            if (ioEnum == Type.IOEnum.Output)
            {
                if (typeEnum == Type.TypeEnum.TypeBool)
                    SetValue(IOType.OutputCoils, adress, value);

                else
                    SetValue(IOType.OutputRegisters, adress, value);
            }

            else if (ioEnum == Type.IOEnum.Input)
            {
                if (typeEnum == Type.TypeEnum.TypeBool)
                    SetValue(IOType.InputCoils, adress, value);

                else
                    SetValue(IOType.InputRegisters, adress, value);
            }

        }

        /// <summary>
        /// The value is added or overwritten. Convert throws for values it cannot convert, and
        /// Convert.ToUInt16 throws OverflowException outside 0–65535 (for example, -1).
        /// </summary>
        private void SetValue(IOType ioType, ushort adress, object value)
        {
            switch(ioType)
            {
                case IOType.InputCoils:
                    if (InputCoils.ContainsKey(adress))
                        InputCoils[adress] = Convert.ToBoolean(value);
                    else
                        InputCoils.Add(adress, Convert.ToBoolean(value));
                    break;

                case IOType.OutputCoils:
                    if (OutputCoils.ContainsKey(adress))
                        OutputCoils[adress] = Convert.ToBoolean(value);
                    else
                        OutputCoils.Add(adress, Convert.ToBoolean(value));
                    break;

                case IOType.InputRegisters:
                    if (InputRegisters.ContainsKey(adress))
                        InputRegisters[adress] = Convert.ToUInt16(value);
                    else
                        InputRegisters.Add(adress, Convert.ToUInt16(value));
                    break;

                case IOType.OutputRegisters:
                    if (OutputRegisters.ContainsKey(adress))
                        OutputRegisters[adress] = Convert.ToUInt16(value);
                    else
                        OutputRegisters.Add(adress, Convert.ToUInt16(value));
                    break;
            }
        }

        /// <summary>
        /// Возвращает значение из Dictionary; По умолчанию false/0
        /// </summary>
        /// <param name="ioEnum">Input/Output</param>
        /// <param name="adress">Адрес</param>
        public object GetValue(Type.IOEnum ioEnum, Type.TypeEnum typeEnum, ushort adress)
        {
            // A missing address is first stored as false or 0, so reading an unset point creates
            // it; the value comes back boxed as bool or ushort.
            if (ioEnum == Type.IOEnum.Output)
            {
                if(typeEnum == Type.TypeEnum.TypeBool)
                {
                    if (!OutputCoils.ContainsKey(adress))
                        OutputCoils.Add(adress, false);

                    return GetValue(IOType.OutputCoils, adress);
                }
                else
                {
                    if (!OutputRegisters.ContainsKey(adress))
                        OutputRegisters.Add(adress, 0);

                    return GetValue(IOType.OutputRegisters, adress);
                }
            }

            else if(ioEnum == Type.IOEnum.Input)
            {
                if (typeEnum == Type.TypeEnum.TypeBool)
                {
                    if (!InputCoils.ContainsKey(adress))
                        InputCoils.Add(adress, false);

                    return GetValue(IOType.InputCoils, adress);
                }
                else
                {
                    if (!InputRegisters.ContainsKey(adress))
                        InputRegisters.Add(adress, 0);

                    return GetValue(IOType.InputRegisters, adress);
                }
            }

            // Reached only for an IOEnum other than Output or Input.
            return null;
        }

        private object GetValue(IOType ioType, ushort adress)
        {
            switch (ioType)
            {
                case IOType.InputCoils:
                    if (!InputCoils.ContainsKey(adress))
                        InputCoils.Add(adress, false);

                    return InputCoils[adress];


                case IOType.OutputCoils:
                    if (!OutputCoils.ContainsKey(adress))
                        OutputCoils.Add(adress, false);

                    return OutputCoils[adress];

                case IOType.InputRegisters:
                    if (!InputRegisters.ContainsKey(adress))
                        InputRegisters.Add(adress, 0);

                    return InputRegisters[adress];

                case IOType.OutputRegisters:
                    if (!OutputRegisters.ContainsKey(adress))
                        OutputRegisters.Add(adress, 0);

                    return OutputRegisters[adress];

                // This returns null only for an IOType outside the four declared members.
                default:
                    return null;
            }
        }
    }
}
