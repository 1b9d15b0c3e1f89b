/*
 * Exception type for Modbus errors; only this assembly can construct it.
 */
using System;

namespace ModbusTCPIP
{
    public class ModbusException : Exception
    {
        internal ModbusException(string message) : base(message) { }
    }
}
