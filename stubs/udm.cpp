// Stand-in for the native UDM client library (libudm), which these machines lack: an in-memory
// store, for each property, of value text by row keys, behind the calls of Zaltario.UDMAPI.Client.
// It has no persistence, no other clients and no events. Booleans are returned as 32-bit ints.
#include <cstdint>
#include <cstring>
#include <map>
#include <mutex>
#include <string>
#include <vector>

namespace {

typedef std::vector<std::string> Keys;

std::mutex gate;
std::map<std::string, std::map<Keys, std::string>> store;

struct Buffer {
    std::string data;
};

// A string as BinaryWriter writes it: a 7-bit-encoded length, then that many UTF-8 bytes.
bool readString(const unsigned char*& p, const unsigned char* end, std::string& out) {
    uint32_t length = 0;
    for (int shift = 0;; shift += 7) {
        if (p == end || shift > 28) return false;
        unsigned char b = *p++;
        length |= uint32_t(b & 0x7f) << shift;
        if (!(b & 0x80)) break;
    }
    if (length > size_t(end - p)) return false;
    out.assign(reinterpret_cast<const char*>(p), length);
    p += length;
    return true;
}

void writeString(std::string& out, const std::string& text) {
    uint32_t length = uint32_t(text.size());
    for (; length >= 0x80; length >>= 7) out += char(length | 0x80);
    out += char(length);
    out += text;
}

// Row keys as List<string, String> writes them: an Int32 little-endian count, then each string.
bool readKeys(const unsigned char* p, int32_t size, Keys& keys) {
    if (p == nullptr || size < 4) return false;
    const unsigned char* end = p + size;
    int32_t count = int32_t(uint32_t(p[0]) | uint32_t(p[1]) << 8 | uint32_t(p[2]) << 16 | uint32_t(p[3]) << 24);
    p += 4;
    for (int32_t i = 0; i < count; i++) {
        std::string key;
        if (!readString(p, end, key)) return false;
        keys.push_back(key);
    }
    return count >= 0 && p == end;
}

void writeKeys(std::string& out, const Keys& keys) {
    uint32_t count = uint32_t(keys.size());
    out.clear();
    for (int i = 0; i < 4; i++) out += char(count >> (8 * i));
    for (const std::string& key : keys) writeString(out, key);
}

struct Command {
    std::string property;
    Keys args;
    bool clear = false;
    std::string value;
};

// The JSON array that BatchChange writes: [{"property":"…","args":["…",…],"value":"…"|null},…].
struct Json {
    const char* p;

    void space() {
        while (*p == ' ' || *p == '\t' || *p == '\n' || *p == '\r') p++;
    }

    bool take(char c) {
        space();
        if (*p != c) return false;
        p++;
        return true;
    }

    bool literal(const char* word) {
        space();
        size_t n = strlen(word);
        if (strncmp(p, word, n) != 0) return false;
        p += n;
        return true;
    }

    bool hex4(uint32_t& value) {
        value = 0;
        for (int i = 0; i < 4; i++, p++) {
            char c = *p;
            int digit = c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
            if (digit < 0) return false;
            value = value * 16 + uint32_t(digit);
        }
        return true;
    }

    static void utf8(std::string& out, uint32_t cp) {
        if (cp < 0x80) {
            out += char(cp);
        } else if (cp < 0x800) {
            out += char(0xc0 | cp >> 6);
            out += char(0x80 | (cp & 0x3f));
        } else if (cp < 0x10000) {
            out += char(0xe0 | cp >> 12);
            out += char(0x80 | (cp >> 6 & 0x3f));
            out += char(0x80 | (cp & 0x3f));
        } else {
            out += char(0xf0 | cp >> 18);
            out += char(0x80 | (cp >> 12 & 0x3f));
            out += char(0x80 | (cp >> 6 & 0x3f));
            out += char(0x80 | (cp & 0x3f));
        }
    }

    bool string(std::string& out) {
        if (!take('"')) return false;
        for (;;) {
            unsigned char c = *p++;
            if (c == '"') return true;
            if (c < 0x20) return false;
            if (c != '\\') {
                out += char(c);
                continue;
            }
            uint32_t cp;
            switch (*p++) {
                case '"': out += '"'; break;
                case '\\': out += '\\'; break;
                case '/': out += '/'; break;
                case 'b': out += '\b'; break;
                case 'f': out += '\f'; break;
                case 'n': out += '\n'; break;
                case 'r': out += '\r'; break;
                case 't': out += '\t'; break;
                case 'u':
                    if (!hex4(cp) || (cp >= 0xdc00 && cp < 0xe000)) return false;
                    if (cp >= 0xd800 && cp < 0xdc00) {
                        uint32_t low;
                        if (p[0] != '\\' || p[1] != 'u') return false;
                        p += 2;
                        if (!hex4(low) || low < 0xdc00 || low >= 0xe000) return false;
                        cp = 0x10000 + ((cp - 0xd800) << 10) + (low - 0xdc00);
                    }
                    utf8(out, cp);
                    break;
                default: return false;
            }
        }
    }

    bool field(Command& command, const std::string& name) {
        if (name == "property") return string(command.property);
        if (name == "value") return (command.clear = literal("null")) || string(command.value);
        if (!take('[')) return false;
        if (take(']')) return true;
        do {
            std::string arg;
            if (!string(arg)) return false;
            command.args.push_back(arg);
        } while (take(','));
        return take(']');
    }

    bool command(Command& command) {
        int seen = 0;
        if (!take('{')) return false;
        do {
            std::string name;
            int bit = 0;
            if (!string(name) || !take(':')) return false;
            bit = name == "property" ? 1 : name == "args" ? 2 : name == "value" ? 4 : 0;
            if (bit == 0 || (seen & bit) || !field(command, name)) return false;
            seen |= bit;
        } while (take(','));
        return take('}') && seen == 7;
    }

    bool commands(std::vector<Command>& out) {
        if (!take('[')) return false;
        if (!take(']')) {
            do {
                out.emplace_back();
                if (!command(out.back())) return false;
            } while (take(','));
            if (!take(']')) return false;
        }
        space();
        return *p == 0;
    }
};

}  // namespace

extern "C" {

void* UCreateBufferHandle() {
    return new Buffer();
}

const char* UGetBufferData(void* handle, int32_t* size) {
    Buffer* buffer = static_cast<Buffer*>(handle);
    *size = int32_t(buffer->data.size());
    return buffer->data.empty() ? nullptr : buffer->data.data();
}

void UReleaseBufferHandle(void* handle) {
    delete static_cast<Buffer*>(handle);
}

int32_t USetPropertyValue(const char* property, const unsigned char* keys, int32_t keysLength, const char* value) {
    Keys row;
    if (property == nullptr || value == nullptr || !readKeys(keys, keysLength, row)) return 0;
    std::lock_guard<std::mutex> lock(gate);
    store[property][row] = value;
    return 1;
}

int32_t UDeletePropertyValue(const char* property, const unsigned char* keys, int32_t keysLength) {
    Keys row;
    if (property == nullptr || !readKeys(keys, keysLength, row)) return 0;
    std::lock_guard<std::mutex> lock(gate);
    auto rows = store.find(property);
    return rows != store.end() && rows->second.erase(row) > 0;
}

int32_t UGetPropertyKeyFromTypedInjection(void* handle, const char* property, const unsigned char* value, int32_t valueLength) {
    std::string text;
    const unsigned char* p = value;
    if (handle == nullptr || property == nullptr || value == nullptr || valueLength < 0) return 0;
    if (!readString(p, value + valueLength, text) || p != value + valueLength) return 0;
    std::lock_guard<std::mutex> lock(gate);
    auto rows = store.find(property);
    if (rows == store.end()) return 0;
    for (const auto& row : rows->second) {
        if (row.second == text) {
            writeKeys(static_cast<Buffer*>(handle)->data, row.first);
            return 1;
        }
    }
    return 0;
}

int32_t UCommitChanges(const char* source, const char* changes) {
    std::vector<Command> parsed;
    if (source == nullptr || changes == nullptr) return 0;
    Json json{changes};
    if (!json.commands(parsed)) return 0;
    std::lock_guard<std::mutex> lock(gate);
    for (const Command& command : parsed) {
        if (command.clear) {
            store[command.property].erase(command.args);
        } else {
            store[command.property][command.args] = command.value;
        }
    }
    return 1;
}

}
