using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace ModbusTCPIP
{
    public class ModbusServer : TCPServer
    {
        //Класс представляет Modbus TCP сервер
        //Каждый входящий пакет принимается, проверяется и отправляется в Gateway,
        //или на прямую обрабатывается функцией

        public event EventHandler<ModbusErrorEventArgs> ErrorModbus;

        /// <summary>
        /// The protocol identifier in the MBAP header is always 0 for Modbus TCP; other values are
        /// rejected.
        /// </summary>
        private const ushort PROTOCOL_ID = 0;

        //Slave номер нашего сервера
        private readonly byte SlaveID;

        //IP адрес последнего подключившегося мастера; ответ уходит клиенту, отправившему запрос
        private IPEndPoint MasterIP;

        //Ссылка на класс Gateway, где хранится вся память
        private readonly Gateway Gateway;

        /// <summary>
        /// Конструктор сервера
        /// </summary>
        /// <param name="ipAdress">IP адрес сервера</param>
        /// <param name="port">Зарезервированный номер порта Modbus = 502</param>
        /// <param name="slaveID">Номер задатчика 0-255</param>
        /// <param name="Gateway">Ссылка на класс с обслуживанием памяти</param>
        public ModbusServer(string ipAdress, ushort port, byte slaveID, Gateway Gateway) : base(ipAdress, port)
        {
            this.SlaveID = slaveID;
            this.Gateway = Gateway;

            //Событие подключения клиента
            ClientConnected += MasterConnected;

            //Событие отключения клиента
            ClientDisconnected += MasterDisconnected;

            //Событие получения сообщения от клиента
            DataReceived += MasterSendMessage;
        }

        /// <summary>
        /// The most recently connected master is remembered; replies go to the client that sent
        /// the request.
        /// </summary>
        private void MasterConnected(object sender, TCPClientConnectionEventArgs e)
        {
            MasterIP = e.EndPoint;
        }

        private void MasterDisconnected(object sender, TCPClientConnectionEventArgs e)
        {
            // Compares IPEndPoint references, not address and port, so a different instance for
            // the same endpoint leaves MasterIP set.
            if (MasterIP == e.EndPoint)
                MasterIP = null;
        }

        /// <summary>
        /// Вызывается при получении нового пакета, проверяет в порядке ли данные и если оин оформлены по правилам Modbus
        /// производит отправку данных в реализацию функции, а затем отправляет ответ клиенту
        /// Если пакет не корректный, оповещает подписчиков на событие ошибок
        /// </summary>
        private void MasterSendMessage(object sender, TCPClientDataReceivedEventArgs e)
        {
            List<byte> buffer = new List<byte>(e.Data);
            if (CheckHeader(ref buffer))
            {
                // Byte 6 is the unit identifier and byte 7 the function code; the header passed on
                // is bytes 0..6 and the PDU starts at 7.
                if (buffer[6] == SlaveID)
                    DataProcess(e.Client, (ModbusFunctions)buffer[7], buffer.GetRange(0, 7), buffer.GetRange(7, buffer.Count - 7));

                else
                {
                    ErrorModbus?.Invoke(this, new ModbusErrorEventArgs($"WRONG SLAVE", e.Data));
                }
            }
        }

        private bool CheckHeader(ref List<byte> data)
        {
            if (data.Count < 8)
            {
                ErrorModbus?.Invoke(this, new ModbusErrorEventArgs($"WRONG MESSAGE LENGTH", data));
                return false;
            }

            // Byte 5 is the low byte of the length field, which counts unit id plus PDU; extra
            // trailing bytes beyond length + 6 are dropped, a packet shorter than that is refused.
            if (data.Count > data[5] + 6) 
                data = data.GetRange(0, data[5] + 6);

            else if (data[5] > data.Count - 6)
            {
                ErrorModbus?.Invoke(this, new ModbusErrorEventArgs($"WRONG MESSAGE LENGTH", data));
                return false;
            }

            if (ToUshort(data[2], data[3]) != PROTOCOL_ID)
            {
                ErrorModbus?.Invoke(this, new ModbusErrorEventArgs($"WRONG PROTOCOL ID", data));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Блок принятия решения передавать пакет по назначению (на чтение в Gateway) или ответить сразу
        /// Если Gateway отсутствует или в нем происходит ошибка формирует пакет с Exception
        /// </summary>
        /// <param name="client">Клиент, отправивший пакет; ответ уходит ему</param>
        /// <param name="function">Modbus функция</param>
        /// <param name="header">Заголочек пакета, этот блок возвращается</param>
        /// <param name="data">Информация пакета, она передается в класс Gateway</param>
        private void DataProcess(TcpClient client, ModbusFunctions function, List<byte> header, List<byte> data)
        {
            // Starts as the function code alone so an exception reply can be built if the Gateway
            // is missing or the code is unknown.
            List<byte> message = new List<byte> { data[0] };
            Gateway.Exception exception = Gateway.Exception.NO_ERROR;

            try
            {
                if (this.Gateway == null)
                    exception = Gateway.Exception.GATEWAY_PATH_UNAVAILABLE;

                else
                {
                    switch (function)
                    {
                        case ModbusFunctions.READ_OUTPUT_COILS:
                        case ModbusFunctions.READ_INPUT_COILS:
                        case ModbusFunctions.READ_OUTPUT_REGISTERS:
                        case ModbusFunctions.READ_INPUT_REGISTERS:
                            message = Gateway.Read(function, ToUshort(data[1], data[2]), ToUshort(data[3], data[4]));
                            break;

                        case ModbusFunctions.WRITE_COIL:
                        case ModbusFunctions.WRITE_REGISTER:
                            message = Gateway.Write(function, ToUshort(data[1], data[2]), ToUshort(data[3], data[4]));
                            break;

                        case ModbusFunctions.WRITE_MULTIPLE_COILS:
                        case ModbusFunctions.WRITE_MULTIPLE_REGISTERS:
                            message = Gateway.Write(function, ToUshort(data[1], data[2]), ToUshort(data[3], data[4]), data[5], data.GetRange(6, data.Count - 6));
                            break;

                        case ModbusFunctions.MASK_WRITE_REGISTER:
                            message = Gateway.Mask(ToUshort(data[1], data[2]), ToUshort(data[3], data[4]), ToUshort(data[5], data[6]));
                            break;

                        case ModbusFunctions.READ_WRITE_REGISTERS:
                            // Fields: read address, read count, write address, write count, byte
                            // count, then the register values.
                            message = Gateway.ReadWrite(ToUshort(data[1], data[2]), ToUshort(data[3], data[4]), ToUshort(data[5], data[6]), ToUshort(data[7], data[8]), data[9], data.GetRange(10, data.Count - 10));
                            break;

                        default:
                            exception = Gateway.Exception.ILLEGAL_FUNCTION; //Функция не найдена
                            break;
                    }
                }
            }
            catch 
            {
                exception = Gateway.Exception.SLAVE_DEVICE_FAILURE;
            }

            if(exception == Gateway.Exception.NO_ERROR)       
                Write(client, header, message);

            else
            {
                // The exception path only applies when message still holds the original function
                // byte alone.
                message[0] += 128;
                message.Add((byte)exception);
                Write(client, header, message);
            }
        }

        internal static ushort ToUshort(byte high, byte low)
        {
            // Big-endian join: 0x12 and 0x34 give 0x1234.
            return (ushort)((high * 256) + low);
        }

        private void Write(TcpClient client, List<byte> header, List<byte> message)
        {
            message.InsertRange(0, header);
            // Length field is recomputed: all bytes after the first six, i.e. unit id plus PDU.
            message[5] = (byte)(message.Count - 6);

            Write(client, message);
        }

        //Список функций Modbus
        internal enum ModbusFunctions
        {
            READ_OUTPUT_COILS = 0x01,
            READ_INPUT_COILS = 0x02,
            READ_OUTPUT_REGISTERS = 0x03,
            READ_INPUT_REGISTERS = 0x04,
            WRITE_COIL = 0x05,
            WRITE_REGISTER = 0x06,
            READ_EXCEPTION_STATUS = 0x07,
            DIAGNOSTIC = 0x08,
            GET_COM_EVENT_COUNTER = 0x0B,
            GET_COM_EVENT_LOG = 0x0C,
            WRITE_MULTIPLE_COILS = 0x0F,
            WRITE_MULTIPLE_REGISTERS = 0x10,
            REPORT_SLAVE_ID = 0x11,
            READ_GENERAL_REFERENCE = 0x14,
            WRITE_GENERAL_REFERENCE = 0x15,
            MASK_WRITE_REGISTER = 0x16,
            READ_WRITE_REGISTERS = 0x17,
            READ_FIFO_QUEUE = 0x18,
            READ_DEVICE_IDENTIFICATION = 0x2B

        }

        /// <summary>
        /// Класс события ошибки вызванного Modbus сервером
        /// </summary>
        public class ModbusErrorEventArgs : EventArgs
        {
            public string Error { get; }
            public List<byte> Data { get; }

            public ModbusErrorEventArgs(string error, List<byte> data)
            {
                Error = error;
                Data = data;
            }
        }
    }
}
