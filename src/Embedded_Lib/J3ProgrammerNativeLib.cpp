// J3ProgrammerNativeLib: the communication library that MainForm loads from its embedded resource.
// It talks to the programmer board over its serial port (ASCII command lines, each answered by a
// line "OK[ values]" or "ERR <reason>") and reports back to the form through the callbacks it sets.
// Bank and firmware work runs on a worker thread; the exports return at once.
#include <algorithm>
#include <atomic>
#include <codecvt>
#include <cstdint>
#include <cstring>
#include <fstream>
#include <functional>
#include <iterator>
#include <locale>
#include <mutex>
#include <string>
#include <thread>
#include <vector>
#include <fcntl.h>
#include <termios.h>
#include <unistd.h>

#define EXPORT extern "C" __attribute__((visibility("default")))

typedef void (*VoidCallback)();
typedef void (*TextCallback)(const char*);
typedef void (*IntCallback)(int);
typedef void (*IntIntCallback)(int, int);
typedef void (*SizeCallback)(long long);

static VoidCallback g_closePort;
static IntIntCallback g_enableControls, g_initProgressBar, g_updateProgressBarColor;
static TextCallback g_updateStatus, g_addLogMessage;
static IntCallback g_updateProgressBar, g_incrementProgressBar, g_incrementSize;
static SizeCallback g_updateSize;

EXPORT void setClosePortCallback(VoidCallback f) { g_closePort = f; }
EXPORT void setEnableControlsCallback(IntIntCallback f) { g_enableControls = f; }
EXPORT void setUpdateStatusCallback(TextCallback f) { g_updateStatus = f; }
EXPORT void setAddLogMessageCallback(TextCallback f) { g_addLogMessage = f; }
EXPORT void setInitProgressBarCallback(IntIntCallback f) { g_initProgressBar = f; }
EXPORT void setUpdateProgressBarCallback(IntCallback f) { g_updateProgressBar = f; }
EXPORT void setIncrementProgressBarCallback(IntCallback f) { g_incrementProgressBar = f; }
EXPORT void setIncrementSizeCallback(IntCallback f) { g_incrementSize = f; }
EXPORT void setUpdateSizeCallback(SizeCallback f) { g_updateSize = f; }
EXPORT void setUpdateProgressBarColorCallback(IntIntCallback f) { g_updateProgressBarColor = f; }

struct HardwareInfo
{
    int isDevicePresent;
    char firmwareVersion[32];
    char hardwareVersion[32];
};

static const int BANK_SIZE = 0xE000;  // addresses 0x2000-0xFFFF
static const int CHUNK = 1024;
static const int BANKS[4] = { 0, 1, 8, 9 };
static const int LIME = (int)0xFF00FF00, GREEN = (int)0xFF008000, RED = (int)0xFFFF0000, DARK_RED = (int)0xFF8B0000;

// The port is used under g_io, one command with its answer at a time. closePort takes no lock: it
// only takes the descriptor away, so a worker that waits in a callback never holds it up.
static std::atomic<int> g_fd(-1);
static std::mutex g_io;

static std::string Utf8(const char16_t* bstr)
{
    return std::wstring_convert<std::codecvt_utf8_utf16<char16_t>, char16_t>().to_bytes(bstr ? bstr : u"");
}

static bool WriteAll(int fd, const uint8_t* p, size_t n)
{
    for (ssize_t w; n > 0; p += w, n -= w)
        if ((w = write(fd, p, n)) <= 0) return false;
    return true;
}

// A read that gets nothing for the port's timeout (VTIME) returns 0 and gives up.
static bool ReadAll(int fd, uint8_t* p, size_t n)
{
    for (ssize_t r; n > 0; p += r, n -= r)
        if ((r = read(fd, p, n)) <= 0) return false;
    return true;
}

static void ChunkDone(int n)
{
    g_incrementSize(n);
    g_incrementProgressBar(n);
}

// Sends a command line and then outLen bytes, and reads the answer line; after an OK, inLen bytes
// follow it. Data is moved in 1024-byte chunks with progress. False when the device does not answer.
static bool Exchange(const std::string& command, std::string& answer, const uint8_t* out = nullptr, size_t outLen = 0, uint8_t* in = nullptr, size_t inLen = 0)
{
    std::lock_guard<std::mutex> lock(g_io);
    int fd = g_fd;
    std::string line = command + "\n";
    if (fd < 0 || !WriteAll(fd, (const uint8_t*)line.data(), line.size())) return false;
    for (size_t i = 0, n; i < outLen; i += n)
    {
        n = std::min(outLen - i, (size_t)CHUNK);
        if (!WriteAll(fd, out + i, n)) return false;
        ChunkDone((int)n);
    }
    answer.clear();
    for (uint8_t c; ReadAll(fd, &c, 1) && c != '\n';) answer += (char)c;
    if (answer.empty()) return false;
    if (answer.compare(0, 2, "OK") != 0) return true;
    for (size_t i = 0, n; i < inLen; i += n)
    {
        n = std::min(inLen - i, (size_t)CHUNK);
        if (!ReadAll(fd, in + i, n)) return false;
        ChunkDone((int)n);
    }
    return true;
}

static bool IsOk(const std::string& answer) { return answer.compare(0, 2, "OK") == 0; }

EXPORT int closePort()
{
    int fd = g_fd.exchange(-1);
    if (fd >= 0) close(fd);
    return 1;
}

EXPORT int openPort(const char16_t* port)
{
    closePort();
    int fd = open(Utf8(port).c_str(), O_RDWR | O_NOCTTY);
    if (fd < 0) return 0;
    termios tio;
    if (tcgetattr(fd, &tio) == 0)
    {
        cfmakeraw(&tio);
        tio.c_cc[VMIN] = 0;
        tio.c_cc[VTIME] = 30;  // tenths of a second
        tcsetattr(fd, TCSANOW, &tio);
        tcflush(fd, TCIOFLUSH);
    }
    g_fd = fd;
    return 1;
}

EXPORT void getHardwareInfo(HardwareInfo* info)
{
    std::string answer;
    memset(info, 0, sizeof(*info));
    if (!Exchange("INFO", answer) || !IsOk(answer)) return;
    info->isDevicePresent = 1;
    sscanf(answer.c_str(), "OK %31s %31s", info->firmwareVersion, info->hardwareVersion);
}

EXPORT int isPortReady()
{
    std::string answer;
    return g_fd >= 0 && Exchange("INFO", answer) && IsOk(answer);
}

// ---- the file layouts of ALL (MainForm's FileFormatType, 1..6) ----
struct Layout { int order[4]; int pad; int shortBank; };
static const Layout LAYOUTS[7] = {
    { { 0 }, 0, -1 },
    { { 0, 1, 8, 9 }, 0x2000, -1 },  // TUNERPRO_0189_256K: each bank at 0x2000 in a 0x10000 slot
    { { 0, 1, 9, 8 }, 0x2000, -1 },  // BINARYEDITOR_0198_256K
    { { 0, 1, 9, 8 }, 0, -1 },       // BINARYEDITOR_0198_224K
    { { 0, 1, 9, 8 }, 0, 1 },        // BINARYEDITOR_0198_216K: bank 1 holds only 0x2000-0xDFFF
    { { 1, 8, 0, 9 }, 0, -1 },       // PCMFLASH_1809_224K
    { { 8, 1, 0, 9 }, 0, -1 },       // MISC_8109_224K
};

static int BankLength(int format, int bank) { return bank == LAYOUTS[format].shortBank ? 0xC000 : BANK_SIZE; }

// Where a bank stands in the file; format 0 is a single bank's file. With bank -1, the file's size.
static long BankOffset(int format, int bank)
{
    if (format == 0) return bank < 0 ? BANK_SIZE : 0;
    long offset = 0;
    for (int b : LAYOUTS[format].order)
    {
        offset += LAYOUTS[format].pad;
        if (b == bank) return offset;
        offset += BankLength(format, b);
    }
    return offset;
}

// The row whose size fits the file and that finds most of the signatures of banks 1 (27 FE) and
// 8 (FF FA E7) in its slots; the first row of that size where none is found; -1 for no row.
static int FindLayout(const std::vector<uint8_t>& file)
{
    int best = -1, bestScore = -1;
    for (int format = 1; format <= 6; format++)
    {
        if (BankOffset(format, -1) != (long)file.size()) continue;
        int score = !memcmp(&file[BankOffset(format, 1)], "\x27\xFE", 2) + !memcmp(&file[BankOffset(format, 8)], "\xFF\xFA\xE7", 3);
        if (score > bestScore) { best = format; bestScore = score; }
    }
    return best;
}

// ---- the worker ----
enum Outcome { DONE, FAILED, DEVICE_LOST, RESTARTING };

static std::vector<int> SelectedBanks(int selection)
{
    if (selection == 0) return std::vector<int>(BANKS, BANKS + 4);
    return std::vector<int>(1, BANKS[selection - 1]);
}

static void Log(const std::string& message) { g_addLogMessage(message.c_str()); }

static bool LoadFile(const std::string& path, std::vector<uint8_t>& data)
{
    std::ifstream file(path, std::ios::binary);
    data.assign(std::istreambuf_iterator<char>(file), std::istreambuf_iterator<char>());
    return (bool)file;
}

// The file of a bank job and the format it has: a single bank's file is its 57344 bytes; for ALL
// the layout is taken from the file. Refused with a reason in log.
static bool LoadBankFile(const std::string& path, int selection, std::vector<uint8_t>& data, int& format, std::string& log)
{
    if (!LoadFile(path, data)) { log = "Cannot read " + path; return false; }
    format = selection == 0 ? FindLayout(data) : (data.size() == BANK_SIZE ? 0 : -1);
    if (format < 0) log = "Refused " + path + ": a size of " + std::to_string(data.size()) + " bytes fits no layout";
    return format >= 0;
}

static void Run(long long total, const char* status, std::function<Outcome(std::string& status, std::string& log)> work)
{
    std::thread([=]() {
        g_enableControls(0, 1);
        g_updateSize(0);
        g_initProgressBar((int)total, 0);
        g_updateProgressBarColor(LIME, GREEN);
        g_updateStatus(status);
        std::string endStatus = "Done", log;
        Outcome outcome = work(endStatus, log);
        if (outcome == DEVICE_LOST)
        {
            endStatus = "Failed";
            log = "The programmer does not answer";
        }
        else if (outcome == FAILED && endStatus == "Done")
        {
            endStatus = "Failed";
        }
        g_updateStatus(endStatus.c_str());
        Log(log);
        if (outcome == DEVICE_LOST || outcome == FAILED) g_updateProgressBarColor(RED, DARK_RED);
        if (outcome == DEVICE_LOST || outcome == RESTARTING) g_closePort();
        else g_enableControls(1, 0);
    }).detach();
}

EXPORT void eraseBank(int selection)
{
    std::vector<int> banks = SelectedBanks(selection);
    Run((long long)banks.size() * BANK_SIZE, "Erasing...", [=](std::string&, std::string& log) {
        std::string answer;
        for (int bank : banks)
        {
            Log("Erasing Bank " + std::to_string(bank));
            if (!Exchange("ERASE " + std::to_string(bank), answer)) return DEVICE_LOST;
            if (!IsOk(answer)) { log = "Erase Failed: " + answer; return FAILED; }
            for (int i = 0; i < BANK_SIZE; i += CHUNK) ChunkDone(CHUNK);
        }
        log = "Erase Done";
        return DONE;
    });
}

EXPORT void writeBank(const char16_t* file, int selection)
{
    std::string path = Utf8(file);
    std::vector<int> banks = SelectedBanks(selection);
    Run((long long)banks.size() * BANK_SIZE, "Writing...", [=](std::string&, std::string& log) {
        std::vector<uint8_t> data, bank(BANK_SIZE);
        std::string answer;
        int format;
        if (!LoadBankFile(path, selection, data, format, log)) return FAILED;
        for (int b : banks)
        {
            Log("Writing Bank " + std::to_string(b));
            std::fill(bank.begin(), bank.end(), 0xFF);
            std::copy_n(data.begin() + BankOffset(format, b), BankLength(format, b), bank.begin());
            if (!Exchange("WRITE " + std::to_string(b), answer, bank.data(), BANK_SIZE)) return DEVICE_LOST;
            if (!IsOk(answer)) { log = "Write Failed: " + answer; return FAILED; }
        }
        log = "Write Done: " + path;
        return DONE;
    });
}

// verify 0 saves the chip into the file in fileFormat; verify 1 compares the chip with the file.
EXPORT void readBank(const char16_t* file, int selection, int fileFormat, int verify)
{
    std::string path = Utf8(file);
    std::vector<int> banks = SelectedBanks(selection);
    Run((long long)banks.size() * BANK_SIZE, verify ? "Verifying..." : "Reading...", [=](std::string& status, std::string& log) {
        std::vector<uint8_t> data, bank(BANK_SIZE);
        std::string answer;
        int format = selection == 0 ? fileFormat : 0;
        if (verify && !LoadBankFile(path, selection, data, format, log)) return FAILED;
        if (!verify) data.assign(BankOffset(format, -1), 0xFF);
        long differ = 0;
        std::string first;
        for (int b : banks)
        {
            Log((verify ? "Verifying Bank " : "Reading Bank ") + std::to_string(b));
            if (!Exchange("READ " + std::to_string(b), answer, nullptr, 0, bank.data(), BANK_SIZE)) return DEVICE_LOST;
            if (!IsOk(answer)) { log = "Read Failed: " + answer; return FAILED; }
            uint8_t* place = &data[BankOffset(format, b)];
            for (int i = 0; verify && i < BankLength(format, b); i++)
            {
                if (place[i] == bank[i]) continue;
                if (differ++ == 0)
                {
                    char where[48];
                    snprintf(where, sizeof(where), "bank %d offset 0x%04X", b, i);
                    first = where;
                }
            }
            if (!verify) std::copy_n(bank.begin(), BankLength(format, b), place);
        }
        if (verify)
        {
            status = differ ? "Verify Failed" : "Verify OK";
            log = differ ? "Verify Failed: " + std::to_string(differ) + " bytes differ, the first at " + first : "Verify OK";
            return differ ? FAILED : DONE;
        }
        std::ofstream out(path, std::ios::binary);
        if (!out.write((const char*)data.data(), data.size())) { log = "Cannot write " + path; return FAILED; }
        log = "Read Done: saved to " + path;
        return DONE;
    });
}

EXPORT void updateFirmware(const char16_t* file)
{
    std::string path = Utf8(file);
    std::vector<uint8_t> data;
    bool loaded = LoadFile(path, data);
    Run(loaded ? (long long)data.size() : 0, "Updating Firmware...", [=](std::string&, std::string& log) {
        std::string answer;
        if (!loaded) { log = "Cannot read " + path; return FAILED; }
        Log("Sending " + path);
        if (!Exchange("FIRMWARE " + std::to_string(data.size()), answer, data.data(), data.size())) return DEVICE_LOST;
        if (!IsOk(answer)) { log = "Firmware refused: " + answer; return FAILED; }
        log = "Firmware updated to version" + answer.substr(2) + "; the programmer restarts";
        return RESTARTING;
    });
}
