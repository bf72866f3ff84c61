/*
 * Sends a chosen BMP file to a device over TCP, one packet at a time, and waits for a text reply
 * after each packet. Each packet is a fixed 520-byte frame holding 512 bytes of file data, a file
 * number, a packet number and a CRC-16. The send button checks the inputs and then runs the whole
 * transfer on the UI thread, calling Application.DoEvents so the window keeps repainting. The
 * transfer method connects, cuts the file into full packets plus an optional zero-padded last
 * packet, and hands each one to the packet sender. The packet sender builds the frame, writes it,
 * and sorts the reply from the polling reader into success, file complete, CRC error or other
 * error; each packet gets up to three attempts before the transfer throws. The connection fields
 * and the file-complete flag are shared by these methods, and that flag stops the loops early once
 * the device reports the selected file as complete.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace BMPEthernetSender
{
    /// <summary>
    /// The window builds its own controls in InitializeComponent and holds the per-transfer
    /// connection and completion state as fields.
    /// </summary>
    public class Form1 : Form
    {
        // BMP Ethernet 전송 상수 (GD500 호환 CRC16 기반 + 파일 완료 신호 지원)
        private const int PACKET_DATA_SIZE = 512;
        /// <summary>
        /// The sizes on this line and the next two add up with the data size to
        /// STANDARD_PACKET_SIZE: 4 + 512 + 2 + 2 = 520.
        /// </summary>
        private const int PACKET_HEADER_SIZE = 4;  // ACK + FCT + FNo + PNo
        private const int PACKET_CRC_SIZE = 2;     // CRC16 (2바이트)
        private const int PACKET_END_SIZE = 2;     // ETX + EOT
        private const int STANDARD_PACKET_SIZE = 520; // 512 + 8 (헤더 4바이트 + CRC16 2바이트 + 끝 2바이트)
        private const int MAX_PACKET_SIZE = 600;   // 최대 패킷 크기
        
        /// <summary>
        /// Applied as the stream's ReadTimeout; WaitForResponse adds 2000 ms to it for its own
        /// polling deadline, giving 8000 ms per reply.
        /// </summary>
        private const int RESPONSE_TIMEOUT_MS = 6000;  // 응답 대기 타임아웃 (6초)
        /// <summary>
        /// Counts attempts per packet, not per file, so every packet gets a fresh three attempts.
        /// </summary>
        private const int MAX_RETRIES = 3;
        /// <summary>
        /// Slept only after a packet is accepted, before the next full packet is built.
        /// </summary>
        private const int PACKET_DELAY_MS = 80;        // 패킷 간 지연 (GD500plus 안정화 시간)
        /// <summary>
        /// Slept after each failed attempt, whether the reply was bad or the attempt threw.
        /// </summary>
        private const int RETRY_DELAY_MS = 500;        // 재시도 간격
        /// <summary>
        /// Slept between writing a frame and starting to poll for its reply.
        /// </summary>
        private const int PACKET_SEND_DELAY_MS = 20;

        // 고정 설정값 (GD500plus 하드웨어 IP 설정)
        private const string TARGET_IP = "192.168.0.201";
        /// <summary>
        /// Only the initial text of the port box; the value actually used is parsed from that box
        /// at send time.
        /// </summary>
        private const int TARGET_PORT = 5000;
        /// <summary>
        /// Bounds the wait on BeginConnect; when it expires a TimeoutException is thrown and the
        /// finally block closes the client.
        /// </summary>
        private const int CONNECTION_TIMEOUT_MS = 5000; // 연결 타임아웃 (5초)
        
        // 멤버 변수
        private TcpClient? tcpClient;
        /// <summary>
        /// Both exist only while a transfer runs; the transfer's finally block, or OnFormClosed,
        /// closes them and sets them to null.
        /// </summary>
        private NetworkStream? networkStream;
        /// <summary>
        /// Set at the start of each transfer; the packet sender compares the number in an "OK:F"
        /// reply against it.
        /// </summary>
        private int currentFileNumber = 1; // 현재 전송 중인 파일 번호
        /// <summary>
        /// Reset to false per transfer, set to true by the packet sender or the transfer loop on a
        /// matching completion reply, and checked by every loop guard so sending stops at once.
        /// </summary>
        private bool isFileTransferCompleted = false; // 파일 전송 완료 신호 수신 여부

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Form1 컴포넌트 초기화 - GD500 호환 CRC16 기반 BMP Ethernet Sender (파일 완료 신호 처리)
        /// </summary>
        private void InitializeComponent()
        {
            this.lblFile = new Label();
            this.tbFilePath = new TextBox();
            this.btnSelectFile = new Button();
            this.lblEthernet = new Label();
            this.tbTargetIP = new TextBox();
            this.lblPort = new Label();
            this.tbTargetPort = new TextBox();
            this.lblFileNum = new Label();
            this.cbFileNum = new ComboBox();
            this.btnSend = new Button();
            this.lblStatus = new Label();
            this.lblProgress = new Label();
            this.progressBar = new ProgressBar();

            this.SuspendLayout();

            // Form1
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(630, 200);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "BMP Ethernet GD500 호환 CRC16 Sender (파일 완료 신호 처리 버전)";

            // lblFile
            this.lblFile.AutoSize = true;
            this.lblFile.Location = new System.Drawing.Point(20, 20);
            this.lblFile.Name = "lblFile";
            this.lblFile.Size = new System.Drawing.Size(73, 15);
            this.lblFile.TabIndex = 0;
            this.lblFile.Text = "BMP 파일:";

            // tbFilePath
            this.tbFilePath.Location = new System.Drawing.Point(100, 18);
            this.tbFilePath.Name = "tbFilePath";
            this.tbFilePath.ReadOnly = true;
            this.tbFilePath.Size = new System.Drawing.Size(300, 23);
            this.tbFilePath.TabIndex = 1;

            // btnSelectFile
            this.btnSelectFile.Location = new System.Drawing.Point(410, 16);
            this.btnSelectFile.Name = "btnSelectFile";
            this.btnSelectFile.Size = new System.Drawing.Size(100, 27);
            this.btnSelectFile.TabIndex = 2;
            this.btnSelectFile.Text = "파일 선택";
            this.btnSelectFile.UseVisualStyleBackColor = true;
            this.btnSelectFile.Click += new EventHandler(this.btnSelectFile_Click);

            // lblEthernet
            this.lblEthernet.AutoSize = true;
            this.lblEthernet.Location = new System.Drawing.Point(20, 65);
            this.lblEthernet.Name = "lblEthernet";
            this.lblEthernet.Size = new System.Drawing.Size(65, 15);
            this.lblEthernet.TabIndex = 3;
            this.lblEthernet.Text = "대상 IP:";

            // tbTargetIP
            this.tbTargetIP.Location = new System.Drawing.Point(90, 62);
            this.tbTargetIP.Name = "tbTargetIP";
            this.tbTargetIP.Size = new System.Drawing.Size(120, 23);
            this.tbTargetIP.TabIndex = 4;
            this.tbTargetIP.Text = TARGET_IP;

            // lblPort
            this.lblPort.AutoSize = true;
            this.lblPort.Location = new System.Drawing.Point(220, 65);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new System.Drawing.Size(35, 15);
            this.lblPort.TabIndex = 5;
            this.lblPort.Text = "포트:";

            // tbTargetPort
            this.tbTargetPort.Location = new System.Drawing.Point(260, 62);
            this.tbTargetPort.Name = "tbTargetPort";
            this.tbTargetPort.Size = new System.Drawing.Size(60, 23);
            this.tbTargetPort.TabIndex = 6;
            this.tbTargetPort.Text = TARGET_PORT.ToString();

            // lblFileNum
            this.lblFileNum.AutoSize = true;
            this.lblFileNum.Location = new System.Drawing.Point(420, 65);
            this.lblFileNum.Name = "lblFileNum";
            this.lblFileNum.Size = new System.Drawing.Size(74, 15);
            this.lblFileNum.TabIndex = 8;
            this.lblFileNum.Text = "파일 번호:";

            // cbFileNum
            this.cbFileNum.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbFileNum.FormattingEnabled = true;
            this.cbFileNum.Items.AddRange(new object[] { "file1", "file2", "file3", "file4", "file5", "file6", "file7", "file8", "file9" });
            this.cbFileNum.Location = new System.Drawing.Point(500, 62);
            this.cbFileNum.Name = "cbFileNum";
            this.cbFileNum.Size = new System.Drawing.Size(60, 23);
            this.cbFileNum.TabIndex = 9;
            this.cbFileNum.SelectedIndex = 0;

            // btnSend
            this.btnSend.Font = new System.Drawing.Font("맑은 고딕", 9F, System.Drawing.FontStyle.Bold);
            this.btnSend.Location = new System.Drawing.Point(570, 60);
            this.btnSend.Name = "btnSend";
            this.btnSend.Size = new System.Drawing.Size(50, 30);
            this.btnSend.TabIndex = 10;
            this.btnSend.Text = "전송";
            this.btnSend.UseVisualStyleBackColor = true;
            this.btnSend.Click += new EventHandler(this.btnSend_Click);

            // lblStatus
            this.lblStatus.AutoSize = true;
            this.lblStatus.ForeColor = System.Drawing.Color.Gray;
            this.lblStatus.Location = new System.Drawing.Point(20, 110);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(67, 15);
            this.lblStatus.TabIndex = 11;
            this.lblStatus.Text = "상태: 대기 중 (GD500 파일 완료 신호 처리 버전)";

            // lblProgress
            this.lblProgress.AutoSize = true;
            this.lblProgress.Location = new System.Drawing.Point(20, 140);
            this.lblProgress.Name = "lblProgress";
            this.lblProgress.Size = new System.Drawing.Size(43, 15);
            this.lblProgress.TabIndex = 12;
            this.lblProgress.Text = "진행률:";

            // progressBar
            this.progressBar.Location = new System.Drawing.Point(80, 138);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new System.Drawing.Size(530, 20);
            this.progressBar.TabIndex = 13;

            // Controls Added
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.lblProgress);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.btnSend);
            this.Controls.Add(this.cbFileNum);
            this.Controls.Add(this.lblFileNum);
            this.Controls.Add(this.tbTargetPort);
            this.Controls.Add(this.lblPort);
            this.Controls.Add(this.tbTargetIP);
            this.Controls.Add(this.lblEthernet);
            this.Controls.Add(this.btnSelectFile);
            this.Controls.Add(this.tbFilePath);
            this.Controls.Add(this.lblFile);

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        // 컴포넌트 멤버 변수 선언
        private Label lblFile;
        private TextBox tbFilePath;
        private Button btnSelectFile;
        private Label lblEthernet;
        private TextBox tbTargetIP;
        private Label lblPort;
        private TextBox tbTargetPort;
        private Label lblFileNum;
        /// <summary>
        /// Its selected index plus one is the file number written into every frame, so the list
        /// order fixes numbers 1 to 9.
        /// </summary>
        private ComboBox cbFileNum;
        private Button btnSend;
        private Label lblStatus;
        private Label lblProgress;
        private ProgressBar progressBar;

        /// <summary>
        /// GD500 호환 CRC16 계산 메서드 (CRC16-CCITT, 초기값 0xFFFF)
        /// </summary>
        /// <param name="data">계산할 데이터</param>
        /// <returns>CRC16 값</returns>
        private static ushort CalculateCRC16(byte[] data)
        {
            // CRC-16 with polynomial 0x1021, start value 0xFFFF, bits taken most-significant first
            // and no final XOR; an empty array returns 0xFFFF unchanged.
            ushort crc = 0xFFFF;
            
            for (int i = 0; i < data.Length; i++)
            {
                // Each byte is folded into the high byte of the register before its eight shift
                // steps.
                crc ^= (ushort)(data[i] << 8);
                for (int j = 0; j < 8; j++)
                {
                    // When the top bit is set, the shift carries it out and the polynomial is
                    // XORed in; otherwise the register is only shifted.
                    if ((crc & 0x8000) != 0)
                    {
                        crc = (ushort)((crc << 1) ^ 0x1021);
                    }
                    else
                    {
                        crc <<= 1;
                    }
                }
            }
            
            return crc;
        }

        /// <summary>
        /// GD500 호환 패킷 전체에 대한 CRC16 계산 (File No + Packet No + Data)
        /// </summary>
        /// <param name="fileNumber">파일 번호</param>
        /// <param name="packetNumber">패킷 번호</param>
        /// <param name="data">패킷 데이터 (512바이트)</param>
        /// <returns>CRC16 값</returns>
        private static ushort CalculateCRC16ForPacket(byte fileNumber, byte packetNumber, byte[] data)
        {
            // File No + Packet No + Data에 대한 CRC16 계산
            byte[] crcTarget = new byte[2 + PACKET_DATA_SIZE];
            // The checked block is always 514 bytes: file number, packet number and 512 data
            // bytes. The leading 0x02 0x03 bytes and the trailing 0x04 0x05 bytes are not covered.
            crcTarget[0] = fileNumber;
            crcTarget[1] = packetNumber;
            // Data shorter than 512 bytes leaves the tail zero and longer data is cut at 512, so
            // the CRC always matches the zero-padded payload that is sent.
            Array.Copy(data, 0, crcTarget, 2, Math.Min(data.Length, PACKET_DATA_SIZE));
            
            return CalculateCRC16(crcTarget);
        }

        /// <summary>
        /// BMP 파일 선택 버튼 클릭 이벤트 핸들러
        /// </summary>
        private void btnSelectFile_Click(object? sender, EventArgs e)
        {
            // The dialog is limited to .bmp files; the path it returns is the only source of
            // tbFilePath, which is read-only.
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "BMP 파일 (*.bmp)|*.bmp";
            openFileDialog.Title = "BMP 파일 선택";

            // 이전에 사용한 폴더를 기본값으로 설정 (lastfolder.txt)
            string lastFolderFile = Path.Combine(AppContext.BaseDirectory, "lastfolder.txt");
            // A missing, unreadable or stale saved folder just leaves the dialog at its default
            // start folder.
            try
            {
                if (File.Exists(lastFolderFile))
                {
                    string lastFolder = File.ReadAllText(lastFolderFile).Trim();
                    if (Directory.Exists(lastFolder))
                        openFileDialog.InitialDirectory = lastFolder;
                }
            }
            catch
            {
                // 읽기 실패 시 무시
            }
            
            if (openFileDialog.ShowDialog() == DialogResult.OK)
            {
                tbFilePath.Text = openFileDialog.FileName;
                
                // 선택된 파일의 폴더를 저장해둠 (다음 대화상자 기본 폴더로 사용)
                try
                {
                    // The folder is saved only after a file is picked, so cancelling keeps the
                    // previous saved folder.
                    string? dir = Path.GetDirectoryName(openFileDialog.FileName);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        File.WriteAllText(lastFolderFile, dir);
                    }
                }
                catch
                {
                    // 쓰기 실패 시 무시
                }
                
                // 파일 정보 표시
                FileInfo fileInfo = new FileInfo(openFileDialog.FileName);
                long fileSize = fileInfo.Length;
                // Same split the transfer uses; for example 1300 bytes gives 2 full packets, 276
                // leftover bytes and 3 packets in total.
                int fullPackets = (int)(fileSize / PACKET_DATA_SIZE);
                int remainingBytes = (int)(fileSize % PACKET_DATA_SIZE);
                int totalPackets = fullPackets + (remainingBytes > 0 ? 1 : 0);
                
                // With 1300 bytes this shows 3 packets, 2 full and a 276-byte last one padded to
                // 512.
                lblStatus.Text = $"파일: {fileSize:N0}바이트, 패킷: {totalPackets}개 (일반:{fullPackets}, 마지막:{(remainingBytes > 0 ? remainingBytes + "바이트→512바이트패딩" : "없음")}) - GD500 호환";
                lblStatus.ForeColor = System.Drawing.Color.Blue;
            }
        }

        /// <summary>
        /// 전송 버튼 클릭 이벤트 핸들러
        /// </summary>
        private void btnSend_Click(object? sender, EventArgs e)
        {
            string filePath = tbFilePath.Text;
            string targetIP = tbTargetIP.Text.Trim();
            string targetPortText = tbTargetPort.Text.Trim();
            // The list is drop-down only and starts at index 0, so this is always 1 to 9.
            int fileNumber = cbFileNum.SelectedIndex + 1; // 1~9

            // 입력값 검증
            if (!File.Exists(filePath))
            {
                MessageBox.Show("BMP 파일을 선택해주세요.", "파일 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (string.IsNullOrEmpty(targetIP))
            {
                MessageBox.Show("대상 IP를 입력해주세요.", "IP 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Rejects text that is not a number and values outside 1 to 65535, for example "0" or
            // "70000".
            if (!int.TryParse(targetPortText, out int targetPort) || targetPort <= 0 || targetPort > 65535)
            {
                MessageBox.Show("올바른 포트 번호를 입력해주세요 (1-65535).", "포트 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Disabled for the whole synchronous transfer so a second click pumped through
            // DoEvents cannot start another transfer on the same fields.
            btnSend.Enabled = false;

            try
            {
                // GD500 호환 CRC16 기반 BMP 파일 전송
                SendBMPFileWithGD500CompatibleCRC16(filePath, targetIP, targetPort, fileNumber);
            }
            catch (Exception ex)
            {
                // Any exception from the transfer ends here, including a connect timeout or
                // exhausted retries. The transfer's finally block has already closed the
                // connection. A transfer ended by closing the window reports nothing.
                if (IsDisposed) return;
                lblStatus.Text = $"전송 실패: {ex.Message}";
                lblStatus.ForeColor = System.Drawing.Color.Red;
                MessageBox.Show($"전송 실패: {ex.Message}", "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Re-enabled on success and on failure alike.
                btnSend.Enabled = true;
            }
        }

        /// <summary>
        /// GD500 호환 CRC16 기반 BMP 파일을 Ethernet으로 전송 (파일 완료 신호 처리)
        /// </summary>
        /// <param name="filePath">전송할 BMP 파일 경로</param>
        /// <param name="targetIP">대상 IP 주소</param>
        /// <param name="targetPort">대상 포트 번호</param>
        /// <param name="fileNum">파일 번호</param>
        private void SendBMPFileWithGD500CompatibleCRC16(string filePath, string targetIP, int targetPort, int fileNum)
        {
            // Wall-clock start used both for the remaining-time estimate and for the final KB/s
            // figure.
            DateTime startTime = DateTime.Now;
            
            try
            {
                // 파일 전송 완료 신호 초기화
                isFileTransferCompleted = false;
                // Stored before any packet is sent so the packet sender can match completion
                // replies to this transfer.
                currentFileNumber = fileNum;
                
                // TCP 연결 설정
                tcpClient = new TcpClient();
                
                // 네이글 알고리즘 비활성화 및 버퍼 크기 설정으로 응답성 향상
                tcpClient.NoDelay = true;
                // NoDelay makes each 520-byte Write go out without waiting to merge with later
                // data.
                tcpClient.ReceiveBufferSize = 8192;
                tcpClient.SendBufferSize = 8192;

                // 비동기 연결 시도 (타임아웃 5초)
                var connectResult = tcpClient.BeginConnect(targetIP, targetPort, null, null);
                
                if (!connectResult.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(CONNECTION_TIMEOUT_MS)))
                {
                    throw new TimeoutException($"GD500 연결 타임아웃 ({CONNECTION_TIMEOUT_MS}ms)");
                }

                // EndConnect raises the connection error, such as a refused connection, when the
                // wait ended without a successful connect.
                tcpClient.EndConnect(connectResult);
                networkStream = tcpClient.GetStream();
                
                // 응답 대기 타임아웃 설정
                networkStream.ReadTimeout = RESPONSE_TIMEOUT_MS;
                // A single frame write that cannot finish within one second throws; the packet
                // sender turns that into an error result, which costs one attempt.
                networkStream.WriteTimeout = 1000;

                // 연결 안정화를 위한 잠시 대기
                System.Threading.Thread.Sleep(100);

                // 파일 읽기
                byte[] fileData = File.ReadAllBytes(filePath);
                // The whole file is read into memory once; packets are copied out of this array by
                // offset.
                long totalFileSize = fileData.Length;
                
                // 파일을 512바이트 패킷으로 분할 (GD500 호환)
                int fullPackets = (int)(totalFileSize / PACKET_DATA_SIZE);
                int remainingBytes = (int)(totalFileSize % PACKET_DATA_SIZE);
                int totalPackets = fullPackets + (remainingBytes > 0 ? 1 : 0);

                // successCount, retryCount and crcErrorCount only feed the status line and the
                // final message box.
                int successCount = 0;
                int retryCount = 0;
                int crcErrorCount = 0;

                // 진행률 표시줄 초기화
                progressBar.Maximum = totalPackets;
                // With an empty file totalPackets is 0, both loops are skipped and the completion
                // message reports 0 packets.
                progressBar.Value = 0;
                lblStatus.Text = $"GD500 호환 CRC16 프로토콜로 {targetIP}:{targetPort} 연결됨. 전송 시작... (File{fileNum})";
                lblStatus.ForeColor = System.Drawing.Color.Blue;
                // The transfer runs on the UI thread, so without this pump the label changes would
                // not be painted until the transfer ends.
                Application.DoEvents();

                // 일반 512바이트 패킷들 전송 (플래그 처리 포함)
                for (int packetIndex = 0; packetIndex < fullPackets && !isFileTransferCompleted; packetIndex++)
                {
                    bool packetSent = false;
                    int attempts = 0;

                    // Also ends when a reply reports the file complete, even in the middle of
                    // retries, or when closing the window has cleared the stream.
                    while (!packetSent && attempts < MAX_RETRIES && !isFileTransferCompleted && networkStream != null)
                    {
                        try
                        {
                            // 현재 패킷 데이터 추출 (512바이트)
                            int offset = packetIndex * PACKET_DATA_SIZE;
                            byte[] packetData = new byte[PACKET_DATA_SIZE];
                            Array.Copy(fileData, offset, packetData, 0, PACKET_DATA_SIZE);

                            // The packet number is the index modulo 256, so the 257th packet is
                            // sent with number 0 again.
                            var result = SendGD500CompatibleCRC16Packet((byte)fileNum, (byte)(packetIndex % 256), packetData, false);
                            
                            // A completion reply for the current file also comes back with Success
                            // set, and the packet sender has already raised
                            // isFileTransferCompleted, so this branch counts it and the checks
                            // after the retry loop end the transfer.
                            if (result.Success)
                            {
                                packetSent = true;
                                successCount++;
                                
                                // 진행률 표시줄 업데이트
                                progressBar.Value = packetIndex + 1;
                                
                                // 진행 상황을 20패킷당 한 번씩만 업데이트
                                if (packetIndex % 20 == 0 || packetIndex == fullPackets - 1)
                                {
                                    TimeSpan elapsed = DateTime.Now - startTime;
                                    // Assumes a steady per-packet time: 21 of 100 packets done
                                    // after 10.5 s estimates 50 s in total, so about 40 s remain.
                                    double estimatedTotalTime = elapsed.TotalSeconds * totalPackets / (packetIndex + 1);
                                    double remainingTime = estimatedTotalTime - elapsed.TotalSeconds;
                                    
                                    string statusMsg = $"GD500 전송... {packetIndex + 1}/{totalPackets} (예상 완료: {remainingTime:F0}초 후)";
                                    if (isFileTransferCompleted)
                                    {
                                        statusMsg += $" [File{fileNum} 완료 신호 수신됨]";
                                    }
                                    lblStatus.Text = statusMsg;
                                    Application.DoEvents();
                                }
                            }
                            else
                            {
                                // 파일 완료 신호인지 확인
                                if (result.IsFileCompleted)
                                {
                                    packetSent = true;
                                    successCount++;
                                    progressBar.Value = totalPackets; // 100% 완료
                                    isFileTransferCompleted = true;
                                    
                                    lblStatus.Text = $"GD500 File{fileNum} 전송 완료 신호 수신! (패킷 {packetIndex + 1}에서)";
                                    lblStatus.ForeColor = System.Drawing.Color.Green;
                                    Application.DoEvents();
                                    break; // 전송 루프 종료
                                }
                                
                                // Any reply other than success uses one attempt, including a
                                // timeout, a reply for another file number, or "ERROR".
                                attempts++;
                                retryCount++;
                                
                                if (result.IsCRCError)
                                {
                                    crcErrorCount++;
                                    lblStatus.Text = $"GD500 CRC 오류 재시도... {packetIndex + 1}/{totalPackets} (시도 {attempts}/{MAX_RETRIES})";
                                }
                                else
                                {
                                    lblStatus.Text = $"GD500 재시도... {packetIndex + 1}/{totalPackets} (시도 {attempts}/{MAX_RETRIES})";
                                }
                                Application.DoEvents();
                                
                                // 재시도 간 대기
                                System.Threading.Thread.Sleep(RETRY_DELAY_MS);
                            }
                        }
                        catch (Exception)
                        {
                            // Exceptions here also use one attempt and wait before retrying, so a
                            // packet gets at most MAX_RETRIES tries in all.
                            attempts++;
                            retryCount++;
                            
                            // 전송 실패 시 잠시 대기 후 재시도
                            System.Threading.Thread.Sleep(RETRY_DELAY_MS);
                        }
                    }

                    // Reached after three failed attempts, or when the stream was cleared by
                    // closing the window; the thrown exception goes through the finally block to
                    // the click handler.
                    if (!packetSent && !isFileTransferCompleted)
                    {
                        throw new Exception($"GD500 일반 패킷 {packetIndex + 1} 전송 실패 (최대 재시도 초과)");
                    }

                    // 중도 파일 완료 시 마지막 패킷 처리 건너뛰기
                    if (isFileTransferCompleted)
                        break;

                    // 다음 패킷 전송 전 지연 (GD500plus 안정성 확보)
                    System.Threading.Thread.Sleep(PACKET_DELAY_MS);
                }

                // 파일 완료 신호가 없으면 마지막 남은 패킷 처리 (512바이트 미만인 경우)
                if (remainingBytes > 0 && !isFileTransferCompleted)
                {
                    bool finalPacketSent = false;
                    int attempts = 0;
                    // Packet numbers start at 0, so the leftover packet's number equals the count
                    // of full packets; a 1300-byte file sends it as packet 2.
                    int finalPacketNumber = fullPackets;
                    byte actualPacketNumber = (byte)(finalPacketNumber % 256);

                    while (!finalPacketSent && attempts < MAX_RETRIES && !isFileTransferCompleted && networkStream != null)
                    {
                        try
                        {
                            // 마지막 패킷 데이터 추출 (512바이트로 패딩)
                            int offset = fullPackets * PACKET_DATA_SIZE;
                            // Bytes after remainingBytes stay zero, so the frame is still 520
                            // bytes and its CRC covers the zeros.
                            byte[] finalPacketData = new byte[PACKET_DATA_SIZE]; // 512바이트화
                            Array.Copy(fileData, offset, finalPacketData, 0, remainingBytes);
                            // 나머지는 0으로 패딩 (배열 초기화 시 자동으로 0)

                            var result = SendGD500CompatibleCRC16Packet((byte)fileNum, actualPacketNumber, finalPacketData, true);
                            
                            // A completion reply for this file also arrives here, since it sets
                            // Success.
                            if (result.Success)
                            {
                                finalPacketSent = true;
                                successCount++;
                                
                                // 진행률 표시줄을 100%로 설정 (마지막 패킷 완료)
                                progressBar.Value = totalPackets;
                                lblStatus.Text = $"GD500 마지막 패킷({finalPacketNumber}) 전송 완료! {totalPackets}/{totalPackets}";
                                Application.DoEvents();
                            }
                            else if (result.IsFileCompleted)
                            {
                                // 파일 완료 신호인지 확인
                                finalPacketSent = true;
                                successCount++;
                                progressBar.Value = totalPackets; // 100% 완료
                                isFileTransferCompleted = true;
                                
                                lblStatus.Text = $"GD500 File{fileNum} 전송 완료 신호 수신! (마지막 패킷 {finalPacketNumber})";
                                lblStatus.ForeColor = System.Drawing.Color.Green;
                                Application.DoEvents();
                            }
                            else
                            {
                                attempts++;
                                retryCount++;
                                
                                if (result.IsCRCError)
                                {
                                    crcErrorCount++;
                                    lblStatus.Text = $"GD500 마지막 패킷({finalPacketNumber}) CRC 오류 재시도... (시도 {attempts}/{MAX_RETRIES})";
                                }
                                else
                                {
                                    lblStatus.Text = $"GD500 마지막 패킷({finalPacketNumber}) 재시도... (시도 {attempts}/{MAX_RETRIES})";
                                }
                                Application.DoEvents();
                                
                                System.Threading.Thread.Sleep(RETRY_DELAY_MS);
                            }
                        }
                        catch (Exception)
                        {
                            attempts++;
                            retryCount++;
                            
                            System.Threading.Thread.Sleep(RETRY_DELAY_MS);
                        }
                    }

                    // Same rule as for full packets: three failed attempts throw and end the
                    // transfer.
                    if (!finalPacketSent && !isFileTransferCompleted)
                    {
                        throw new Exception($"GD500 마지막 패킷({finalPacketNumber}) 전송 실패 (최대 재시도 초과)");
                    }
                }

                // 전송 완료
                TimeSpan totalTime = DateTime.Now - startTime;
                // File bytes per second in KiB, for example 52,224 bytes in 8.5 s gives about 6.0
                // KB/s; the earlier sleeps keep the elapsed time above zero.
                double transferRate = totalFileSize / 1024.0 / totalTime.TotalSeconds;
                
                // Fills the bar even when a completion reply stopped the transfer partway through.
                progressBar.Value = totalPackets; // 100% 완료
                
                // Picks the message by whether the device sent a completion reply for this file or
                // every packet was simply accepted.
                if (isFileTransferCompleted)
                {
                    lblStatus.Text = $"GD500 File{fileNum} 전송 완료! (완료 신호 수신됨) {successCount} 패킷 전송";
                    lblStatus.ForeColor = System.Drawing.Color.Green;
                    
                    string completionMsg = $"GD500 File{fileNum} 전송 완료!\n(GD500에서 OK:F{fileNum} 완료 신호 수신됨)\n\n";
                    completionMsg += $"파일: {Path.GetFileName(filePath)}\n";
                    completionMsg += $"크기: {totalFileSize:N0}바이트\n";
                    completionMsg += $"패킷: {totalPackets}개 (모두 520바이트)\n";
                    completionMsg += $"전송 시간: {totalTime.TotalSeconds:F1}초\n";
                    completionMsg += $"전송 속도: {transferRate:F1} KB/s\n";
                    completionMsg += $"재시도: {retryCount}회\n";
                    completionMsg += $"CRC 오류: {crcErrorCount}회\n\n";
                    
                    MessageBox.Show(completionMsg + "파일 완료 신호 처리 프로토콜 사용", $"GD500 File{fileNum} 전송 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    lblStatus.Text = $"GD500 호환 CRC16 프로토콜 전송 완료! {successCount}/{totalPackets} 패킷 성공";
                    lblStatus.ForeColor = System.Drawing.Color.Green;
                    
                    string completionMsg = $"GD500 BMP 파일 전송 완료!\n(모든 패킷 전송 완료)\n\n";
                    completionMsg += $"파일: {Path.GetFileName(filePath)}\n";
                    completionMsg += $"크기: {totalFileSize:N0}바이트\n";
                    completionMsg += $"패킷: {totalPackets}개 (모두 520바이트)\n";
                    completionMsg += $"전송 시간: {totalTime.TotalSeconds:F1}초\n";
                    completionMsg += $"전송 속도: {transferRate:F1} KB/s\n";
                    completionMsg += $"재시도: {retryCount}회\n";
                    completionMsg += $"CRC 오류: {crcErrorCount}회\n\n";
                    
                    MessageBox.Show(completionMsg + "파일 완료 신호 처리 프로토콜 사용", $"GD500 File{fileNum} 전송 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception)
            {
                // Rethrows with the original stack; the finally block still closes the connection
                // first.
                throw; // 상위에서 처리하도록 다시 던짐
            }
            finally
            {
                // 연결 종료
                networkStream?.Close();
                tcpClient?.Close();
                networkStream = null;
                tcpClient = null;
            }
        }

        /// <summary>
        /// GD500 호환 CRC16 기반 패킷 전송 (파일 완료 신호 지원)
        /// </summary>
        /// <param name="fileNumber">파일 번호</param>
        /// <param name="packetNumber">패킷 번호</param>
        /// <param name="data">패킷 데이터 (512바이트 또는 마지막 패킷은 패딩됨)</param>
        /// <param name="isLastPacket">마지막 패킷 여부</param>
        /// <returns>전송 결과</returns>
        private PacketSendResult SendGD500CompatibleCRC16Packet(byte fileNumber, byte packetNumber, byte[] data, bool isLastPacket)
        {
            try
            {
                // A null stream here means the window was closed; the result counts as a failed
                // attempt.
                if (data == null || networkStream == null)
                {
                    return PacketSendResult.CreateError("데이터 또는 네트워크 스트림 없음");
                }

                // 마지막 패킷인 경우 512바이트로 패딩
                byte[] paddedData = new byte[PACKET_DATA_SIZE]; // 512바이트 배열 초기화 (자동으로 0으로 패딩)
                if (data.Length > 0)
                {
                    // 데이터 복사 (512바이트를 초과하지 않도록)
                    int copyLength = Math.Min(data.Length, PACKET_DATA_SIZE);
                    Array.Copy(data, 0, paddedData, 0, copyLength);
                }
                // 나머지는 배열 초기화 시 자동으로 0으로 패딩됨

                // CRC16 계산 (File No + Packet No + Data)
                ushort crc = CalculateCRC16ForPacket(fileNumber, packetNumber, paddedData);

                // 패킷 구성
                // ACK(0x02) + FCT(0x03) + FNo(파일번호) + PNo(패킷번호) + Data(512바이트) + CRC16(2바이트) + ETX(0x04) + EOT(0x05)
                byte[] packet = new byte[STANDARD_PACKET_SIZE]; // 520바이트
                int offset = 0;

                // ACK + FCT + FNo + PNo (헤더 4바이트)
                packet[offset++] = 0x02;        // ACK (전송 시작)
                packet[offset++] = 0x03;        // FCT (파일 전송 명령)
                packet[offset++] = fileNumber;  // FNo (파일 번호)
                packet[offset++] = packetNumber; // PNo (패킷 번호)

                // Data (512바이트, 마지막 패킷은 패딩됨)
                Array.Copy(paddedData, 0, packet, offset, PACKET_DATA_SIZE);
                offset += PACKET_DATA_SIZE;

                // CRC16 (2바이트, Little Endian)
                packet[offset++] = (byte)(crc & 0xFF);       // CRC16 하위 바이트
                packet[offset++] = (byte)((crc >> 8) & 0xFF); // CRC16 상위 바이트

                // ETX + EOT (끝 2바이트)
                packet[offset++] = 0x04;        // ETX (텍스트 끝)
                packet[offset++] = 0x05;        // EOT (전송 끝)

                // 패킷 전송 (520바이트)
                networkStream.Write(packet, 0, STANDARD_PACKET_SIZE);
                networkStream.Flush();

                // GD500plus 응답 처리를 위한 안정화 지연
                System.Threading.Thread.Sleep(PACKET_SEND_DELAY_MS);

                // GD500plus 응답 대기 (OK, OK:F{num}, ER:{num})
                string response = WaitForResponse();
                
                if (response == "OK")
                {
                    return PacketSendResult.CreateSuccess();
                }
                else if (response.StartsWith("OK:F"))
                {
                    // 파일 전송 완료 신호 처리
                    if (int.TryParse(response.Substring(4), out int completedFileNum))
                    {
                        if (completedFileNum == currentFileNumber)
                        {
                            // The flag is raised here, before returning, so the caller's loop
                            // guards see it whichever result branch the caller takes.
                            isFileTransferCompleted = true;
                            return PacketSendResult.CreateFileCompleted($"File{completedFileNum} 전송 완료 신호 수신");
                        }
                        else
                        {
                            return PacketSendResult.CreateError($"예상치 못한 파일 완료 신호: {response}");
                        }
                    }
                    else
                    {
                        return PacketSendResult.CreateError($"파일 번호 파싱 실패: {response}");
                    }
                }
                else if (response.StartsWith("ER:"))
                {
                    // Everything after "ER:" is only copied into the message; the caller retries
                    // the same packet.
                    string packetInfo = response.Substring(3);
                    return PacketSendResult.CreateCRCError($"GD500 CRC16 오류 (패킷 {packetInfo})");
                }
                else
                {
                    return PacketSendResult.CreateError($"GD500 예상치 못한 응답: {response}");
                }
            }
            catch (Exception ex)
            {
                // Write failures, including the one-second write timeout, come back as plain error
                // results rather than exceptions.
                return PacketSendResult.CreateError($"전송 예외: {ex.Message}");
            }
        }

        /// <summary>
        /// GD500 응답 대기
        /// </summary>
        /// <returns>응답 문자열</returns>
        private string WaitForResponse()
        {
            try
            {
                if (networkStream == null)
                {
                    return "ERROR";
                }

                // Reads are appended so that a reply split across TCP segments, such as "O" then
                // "K", is judged as a whole.
                StringBuilder responseBuilder = new StringBuilder();
                DateTime startTime = DateTime.Now;
                // The deadline is 8000 ms of wall-clock time, counted from the first poll.
                int timeout = RESPONSE_TIMEOUT_MS + 2000; // 기본 타임아웃 + 2초 추가

                while ((DateTime.Now - startTime).TotalMilliseconds < timeout)
                {
                    try
                    {
                        // Checks DataAvailable first so Read is only called when bytes are waiting
                        // and the loop keeps its own deadline.
                        if (networkStream.DataAvailable)
                        {
                            byte[] recvBuffer = new byte[1024];
                            int bytesRead = networkStream.Read(recvBuffer, 0, recvBuffer.Length);
                            
                            if (bytesRead > 0)
                            {
                                // Bytes are decoded as ASCII; Trim on the joined text removes
                                // trailing CR and LF before matching.
                                string partialResponse = Encoding.ASCII.GetString(recvBuffer, 0, bytesRead);
                                responseBuilder.Append(partialResponse);
                                
                                string currentResponse = responseBuilder.ToString().Trim();
                                
                                // 유효한 응답이 도착하면 즉시 반환
                                if (currentResponse == "OK")
                                {
                                    return "OK";
                                }
                                else if (currentResponse.StartsWith("OK:F") && currentResponse.Length >= 5)
                                {
                                    return currentResponse;
                                }
                                else if (currentResponse.StartsWith("ER:"))
                                {
                                    return currentResponse;
                                }
                                
                                // 의미있는 응답이 있으면 즉시 반환
                                if (currentResponse.Length >= 2 && !currentResponse.Contains("OK") && !currentResponse.Contains("ER:"))
                                {
                                    return currentResponse; // 알 수 없는 응답도 반환
                                }
                            }
                        }
                    }
                    catch (System.IO.IOException)
                    {
                        // 비블로킹 읽기 예외 - 계속 대기
                    }
                    
                    // Polls every 50 ms, about 160 times before the 8000 ms deadline.
                    System.Threading.Thread.Sleep(50);
                }

                // Returned when no accepted reply formed in time; the packet sender reports it as
                // an unexpected reply.
                return "TIMEOUT";
            }
            catch (Exception)
            {
                return "ERROR";
            }
        }

        /// <summary>
        /// GD500 응답 대기 (영구 루프 방지)
        /// </summary>
        /// <param name="stream">네트워크 스트림</param>
        /// <param name="timeoutMs">타임아웃</param>
        /// <returns>응답 문자열</returns>
        private string WaitForResponse(NetworkStream stream, int timeoutMs)
        {
            try
            {
                StringBuilder responseBuilder = new StringBuilder();
                DateTime startTime = DateTime.Now;

                while ((DateTime.Now - startTime).TotalMilliseconds < timeoutMs)
                {
                    // With no data ready the loop only sleeps, so the timeoutMs deadline always
                    // bounds the wait.
                    if (stream.DataAvailable)
                    {
                        byte[] recvBuffer = new byte[1024];
                        int bytesRead = stream.Read(recvBuffer, 0, recvBuffer.Length);
                        
                        if (bytesRead > 0)
                        {
                            string partialResponse = Encoding.ASCII.GetString(recvBuffer, 0, bytesRead);
                            string currentResponse = partialResponse.Trim();
                            
                            // 즉시 유효한 응답 확인
                            if (currentResponse == "OK" || 
                                currentResponse.StartsWith("OK:F") || 
                                currentResponse.StartsWith("ER:") ||
                                currentResponse.Length >= 2)
                            {
                                return currentResponse; // 즉시 반환
                            }
                        }
                    }
                    
                    // 50ms마다 응답 체크
                    System.Threading.Thread.Sleep(50);
                }

                // Any exception from the stream, including one from a closed stream, gives "ERROR"
                // instead.
                return "TIMEOUT";
            }
            catch (Exception)
            {
                return "ERROR";
            }
        }

        // 패킷 전송 결과 구조체 (파일 완료 정보 포함)
        private struct PacketSendResult
        {
            /// <summary>
            /// The factories below set four combinations: plain success, success with completion,
            /// CRC error, and other error.
            /// </summary>
            public bool Success { get; set; }
            public bool IsCRCError { get; set; }
            public bool IsFileCompleted { get; set; }
            public string ErrorMessage { get; set; }

            public static PacketSendResult CreateSuccess()
            {
                return new PacketSendResult { Success = true, IsCRCError = false, IsFileCompleted = false, ErrorMessage = "" };
            }

            public static PacketSendResult CreateFileCompleted(string fileCompletionMessage)
            {
                // Success is set as well as IsFileCompleted, so any caller that checks Success
                // first treats a completion reply as an accepted packet.
                return new PacketSendResult { Success = true, IsCRCError = false, IsFileCompleted = true, ErrorMessage = fileCompletionMessage };
            }

            public static PacketSendResult CreateCRCError(string errorMsg)
            {
                return new PacketSendResult { Success = false, IsCRCError = true, IsFileCompleted = false, ErrorMessage = errorMsg };
            }

            public static PacketSendResult CreateError(string errorMsg)
            {
                return new PacketSendResult { Success = false, IsCRCError = false, IsFileCompleted = false, ErrorMessage = errorMsg };
            }
        }

        /// <summary>
        /// Closes a connection still open when the form closes and clears both fields, so a
        /// transfer still running stops retrying; after a finished transfer both are already null.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // 종료 시 네트워크 리소스 정리
            try
            {
                networkStream?.Close();
                tcpClient?.Close();
                networkStream = null;
                tcpClient = null;
            }
            catch (Exception)
            {
                // 종료 시 예외 무시
            }
            
            // Runs after the connection cleanup so FormClosed handlers see the fields already
            // cleared.
            base.OnFormClosed(e);
        }
    }
}
