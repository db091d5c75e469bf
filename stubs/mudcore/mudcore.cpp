// Stand-in for the native core library `mudcore` (ABI 35), which is a separate engine that this
// repository does not hold. It exports the entry points RustCore calls, with the types of
// Native/NativeMethods.cs, and does their work on the caller's data so that RustCore's own code
// (marshalling, status checks, its CBOR, Drain's batches, the import checks) runs for real.
// Left out, as engine work: the network (a session opens no connection; what it sends comes back
// as a command line), trigger and script running, Mudlet and .mud importers (only a zMUD text
// export is read), the automapper (no undo history) and persistence under the data dir.
// CBOR follows the layout at the top of Cbor.cs and MapCbor.cs. Built by the .NET build with g++
// (stubs/mudcore/mudcore.targets) and nlohmann-json3-dev; nothing else.
#include <nlohmann/json.hpp>

#include <arpa/inet.h>
#include <netinet/in.h>
#include <sys/socket.h>
#include <unistd.h>

#include <algorithm>
#include <cctype>
#include <chrono>
#include <cstdint>
#include <cstdlib>
#include <cstring>
#include <fstream>
#include <iterator>
#include <map>
#include <mutex>
#include <queue>
#include <set>
#include <sstream>
#include <string>
#include <thread>
#include <vector>

using json = nlohmann::json;

enum MudStatus : uint8_t { Ok = 0, BadHandle = 1, BadArg = 2, NotFound = 3, ImportFailed = 4, Panic = 5 };

struct MudBlob { uint8_t* ptr; size_t len; size_t cap; };
struct MudColor { uint8_t tag, idx, r, g, b; };
struct MudSpan { uint32_t text_off, text_len; MudColor fg, bg; uint8_t attrs; };
struct MudEvent {
    uint8_t kind;
    uint64_t session;
    uint32_t span_first;
    uint16_t span_count;
    uint32_t text_off, text_len;
    uint64_t line_id;
    uint8_t flags;
};
struct MudEventBatch { const MudEvent* events; size_t event_count; const MudSpan* spans; size_t span_count; const char* text; size_t text_len; };

// Event kinds and connection states as RustCore.Drain reads them.
enum : uint8_t { EvLine = 0, EvState = 2, EvLocation = 7, EvTriggers = 10, EvMapEdited = 11, EvClass = 12 };
enum : uint64_t { StConnecting = 0, StConnected = 1, StDisconnected = 3 };
constexpr uint8_t CommandLine = 1 << 1; // LineKind.Command in flag bits 1-2
constexpr int32_t NoColor = 0x1FFFFFFF;

struct Session {
    std::string settings, map;
    bool triggers = true, debug = false, mapping = false, always_create = false, confirm = false;
};

struct Queued { uint8_t kind; uint64_t session; std::string text; uint64_t line_id; uint8_t flags; };

struct Core {
    std::recursive_mutex mu;
    void (*wake)(intptr_t) = nullptr;
    intptr_t ctx = 0;
    bool wake_due = false;
    std::string data_dir;
    uint64_t next_session = 1, next_line = 1;
    std::map<uint64_t, Session> sessions;
    std::map<std::string, json> trees, maps, characters;
    std::map<std::string, int64_t> current;
    std::vector<Queued> queue;
    std::vector<MudEvent> events; // the last drained batch, kept until the next drain
    std::vector<MudSpan> spans;
    std::string text;
    std::mutex phone_mu;
    std::string payload;
    int listen_fd = -1, port = 0;
    std::thread server;
};

namespace {

void push(Core* c, uint8_t kind, uint64_t session, std::string text, uint64_t line_id = 0, uint8_t flags = 0) {
    c->queue.push_back({kind, session, std::move(text), line_id, flags});
    c->wake_due = true;
}

// Queues one event to every session whose settings (or map) name is `name`.
void to_attached(Core* c, std::string Session::*field, const std::string& name, uint8_t kind, const std::string& text, uint64_t id) {
    for (auto& [sid, s] : c->sessions)
        if (s.*field == name) push(c, kind, sid, text, id);
}

// Runs one call under the core's lock: a null core is BadHandle, unreadable CBOR BadArg, any
// other failure Panic. The wakeup goes out after the lock is released.
template <class F> MudStatus guarded(Core* c, F f) {
    if (!c) return BadHandle;
    MudStatus st;
    bool wake;
    {
        std::lock_guard<std::recursive_mutex> lock(c->mu);
        try { st = f(); }
        catch (const json::parse_error&) { st = BadArg; }
        catch (...) { st = Panic; }
        wake = c->wake_due;
        c->wake_due = false;
    }
    if (wake && c->wake) c->wake(c->ctx);
    return st;
}

MudStatus give(const json& j, MudBlob* out) {
    auto bytes = json::to_cbor(j);
    out->ptr = static_cast<uint8_t*>(std::malloc(bytes.size() ? bytes.size() : 1));
    std::memcpy(out->ptr, bytes.data(), bytes.size());
    out->len = out->cap = bytes.size();
    return Ok;
}

json parse(const uint8_t* p, size_t len) { return json::from_cbor(p, p + len); }

std::string str(const char* s) { return s ? s : ""; }

std::string trim(const std::string& s) {
    auto b = s.find_first_not_of(" \t\r\n"), e = s.find_last_not_of(" \t\r\n");
    return b == std::string::npos ? "" : s.substr(b, e - b + 1);
}

std::string text_of(const json& j, const char* key) { return j.contains(key) && j[key].is_string() ? j[key].get<std::string>() : ""; }
bool flag_of(const json& j, const char* key) { return j.contains(key) && j[key].is_boolean() && j[key].get<bool>(); }
int64_t id_of(const json& j, const char* key) { return j.contains(key) && j[key].is_number() ? j[key].get<int64_t>() : 0; }

Session* session(Core* c, uint64_t id) {
    auto it = c->sessions.find(id);
    return it == c->sessions.end() ? nullptr : &it->second;
}

json empty_tree() { return json{{"items", json::array()}}; }

// --- settings ---

// The slot an item fills, as InMemoryCore.SettingsKeys builds its left part; merge matches on it.
std::string left_key(const json& it) {
    std::string ctx;
    for (auto& p : it.value("class_path", json::array())) ctx += (ctx.empty() ? "" : "|") + p.get<std::string>();
    auto kind = text_of(it, "kind"), name = text_of(it, "name");
    if (kind == "class") return "c|" + ctx + "|" + name;
    if (kind == "alias") return "a|" + ctx + "|" + name + (flag_of(it, "regex") ? "|regex" : "");
    if (kind == "variable") return "v|" + ctx + "|" + name;
    if (kind == "script") return "sc|" + ctx + "|" + name;
    if (kind == "trigger")
        return "t|" + ctx + "|" + text_of(it, "pattern") + (flag_of(it, "regex") ? "|regex" : "") + (flag_of(it, "input") ? "|input" : "") +
               (flag_of(it, "joined") ? "|joined" : "") + (it.contains("name") && it["name"].is_string() ? "|name:" + name : "");
    if (kind == "key") return (flag_of(it, "is_macro") ? "macro|" : "key|") + ctx + "|" + text_of(it, "key");
    if (kind == "button")
        return std::string(flag_of(it, "is_status") ? "s" : flag_of(it, "is_gauge") ? "g" : "b") + "|" + ctx + "|" + std::to_string(id_of(it, "slot"));
    if (kind == "menu") return "m|" + ctx + "|" + text_of(it, "caption");
    return "Unknown|" + ctx + "|" + text_of(it, "id");
}

// One `{...}` (braces nested) or bare word; false when none is left.
bool arg(const std::string& line, size_t& i, std::string& out) {
    while (i < line.size() && line[i] == ' ') i++;
    if (i >= line.size()) return false;
    if (line[i] != '{') {
        auto e = line.find(' ', i);
        out = line.substr(i, e == std::string::npos ? std::string::npos : e - i);
        i = e == std::string::npos ? line.size() : e;
        return true;
    }
    int depth = 0;
    for (size_t b = i; i < line.size(); i++) {
        depth += line[i] == '{' ? 1 : line[i] == '}' ? -1 : 0;
        if (depth == 0) { out = line.substr(b + 1, i - b - 1); i++; return true; }
    }
    return false;
}

// Reads a zMUD text export: #CLASS {name} up to #CLASS 0, #ALIAS, #VAR and #TRIGGER lines.
bool import_zmud(const std::string& path, json& tree) {
    std::ifstream in(path);
    std::string line, cls;
    tree = empty_tree();
    int n = 0;
    while (in && std::getline(in, line)) {
        line = trim(line);
        if (line.empty()) continue;
        size_t i = line.find(' ');
        if (i == std::string::npos) i = line.size();
        std::string cmd = line.substr(0, i), a, b;
        std::transform(cmd.begin(), cmd.end(), cmd.begin(), ::toupper);
        if (!arg(line, i, a)) return false;
        json item = {{"id", "i" + std::to_string(++n)}, {"enabled", true}, {"class_path", cls.empty() ? json::array() : json::array({cls})}};
        if (cmd == "#CLASS") {
            cls = a == "0" ? "" : a;
            if (cls.empty()) continue;
            item.update({{"kind", "class"}, {"name", a}, {"class_path", json::array()}});
        } else if (!arg(line, i, b)) {
            return false;
        } else if (cmd == "#ALIAS") {
            item.update({{"kind", "alias"}, {"name", a}, {"script", b}, {"regex", false}});
        } else if (cmd == "#VAR") {
            item.update({{"kind", "variable"}, {"name", a}, {"value", b}});
        } else if (cmd == "#TRIGGER") {
            item.update({{"kind", "trigger"}, {"pattern", a}, {"script", b}, {"regex", false}, {"input", false}, {"joined", false}, {"name", nullptr}});
        } else {
            return false;
        }
        tree["items"].push_back(item);
    }
    return in.eof() && !tree["items"].empty();
}

// --- maps ---

json* find(json& arr, int64_t id) {
    for (auto& x : arr)
        if (id_of(x, "id") == id) return &x;
    return nullptr;
}

int64_t next_id(const json& arr) {
    int64_t m = 0;
    for (auto& x : arr) m = std::max(m, id_of(x, "id"));
    return m + 1;
}

std::string opposite(const std::string& d) {
    static const std::map<std::string, std::string> o = {{"n", "s"}, {"ne", "sw"}, {"e", "w"}, {"se", "nw"}, {"s", "n"}, {"sw", "ne"},
                                                         {"w", "e"}, {"nw", "se"}, {"u", "d"}, {"d", "u"}};
    auto it = o.find(d);
    return it == o.end() ? "" : it->second;
}

// A named exit's name, else its direction, which the layout writes as its abbreviation.
std::string exit_command(const json& e) {
    auto name = text_of(e, "name"), dir = text_of(e, "dir");
    return !name.empty() ? name : dir == "special" ? "" : dir;
}

std::vector<std::string> send_commands(const json& e) {
    if (text_of(e, "dir") != "special") return {text_of(e, "dir")};
    std::vector<std::string> out;
    std::stringstream ss(exit_command(e));
    for (std::string part; std::getline(ss, part, ';');)
        if (!trim(part).empty()) out.push_back(trim(part));
    return out;
}

// Looks up a map and one room of it; either missing is NotFound.
#define MAP_OR_NOTFOUND(m, name) \
    auto m##_it = c->maps.find(str(name)); \
    if (m##_it == c->maps.end()) return NotFound; \
    json& m = m##_it->second
#define ROOM_OR_NOTFOUND(r, m, id) \
    json* r = find(m["rooms"], id); \
    if (!r) return NotFound

void edited(Core* c, const char* map, int64_t room) { to_attached(c, &Session::map, str(map), EvMapEdited, str(map), static_cast<uint64_t>(room)); }

// --- phone transfer ---

void serve(Core* c, int fd) {
    for (;;) {
        int conn = accept(fd, nullptr, nullptr);
        if (conn < 0) return;
        std::string req;
        char buf[1024];
        ssize_t got;
        while (req.find("\r\n\r\n") == std::string::npos && req.size() < 65536 && (got = recv(conn, buf, sizeof buf, 0)) > 0) req.append(buf, got);
        std::string body;
        {
            std::lock_guard<std::mutex> lock(c->phone_mu);
            body = c->payload;
        }
        std::string head = req.rfind("GET ", 0) == 0
            ? "HTTP/1.1 200 OK\r\nContent-Type: application/cbor\r\nContent-Length: " + std::to_string(body.size()) + "\r\nConnection: close\r\n\r\n"
            : "HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
        if (req.rfind("GET ", 0) == 0) head += body;
        for (size_t sent = 0; sent < head.size();) {
            auto n = send(conn, head.data() + sent, head.size() - sent, MSG_NOSIGNAL);
            if (n <= 0) break;
            sent += n;
        }
        close(conn);
    }
}

void phone_stop(Core* c) {
    if (c->listen_fd < 0) return;
    shutdown(c->listen_fd, SHUT_RDWR);
    close(c->listen_fd);
    c->listen_fd = -1;
    if (c->server.joinable()) c->server.join();
}

// Serves `payload` to every GET; a new start replaces the payload. 0 when serving.
int phone_start(Core* c, std::string payload) {
    if (!c) return -1;
    std::lock_guard<std::recursive_mutex> lock(c->mu);
    {
        std::lock_guard<std::mutex> pl(c->phone_mu);
        c->payload = std::move(payload);
    }
    if (c->listen_fd >= 0) return 0;
    int fd = socket(AF_INET, SOCK_STREAM, 0);
    sockaddr_in addr{};
    addr.sin_family = AF_INET;
    addr.sin_addr.s_addr = htonl(INADDR_ANY);
    socklen_t len = sizeof addr;
    if (fd < 0 || bind(fd, reinterpret_cast<sockaddr*>(&addr), sizeof addr) != 0 || listen(fd, 8) != 0 ||
        getsockname(fd, reinterpret_cast<sockaddr*>(&addr), &len) != 0) {
        if (fd >= 0) close(fd);
        return -2;
    }
    c->listen_fd = fd;
    c->port = ntohs(addr.sin_port);
    c->server = std::thread(serve, c, fd);
    return 0;
}

} // namespace

extern "C" {

uint32_t mudcore_abi_version() { return 35; }

Core* mudcore_create(uint32_t abi) { return abi == 35 ? new Core() : nullptr; }

void mudcore_destroy(Core* c) {
    if (!c) return;
    phone_stop(c);
    delete c;
}

void mudcore_set_wakeup(Core* c, void (*wake)(intptr_t), intptr_t ctx) {
    guarded(c, [&] { c->wake = wake; c->ctx = ctx; return Ok; });
}

MudStatus mudcore_set_data_dir(Core* c, const char* path) {
    return guarded(c, [&] { return str(path).empty() ? BadArg : (c->data_dir = path, Ok); });
}

void mudcore_blob_free(MudBlob* blob) {
    if (!blob) return;
    std::free(blob->ptr);
    *blob = MudBlob{};
}

MudStatus mudcore_drain(Core* c, MudEventBatch* out) {
    return guarded(c, [&] {
        c->events.clear();
        c->spans.clear();
        c->text.clear();
        for (auto& q : c->queue) {
            MudEvent e{q.kind, q.session, 0, 0, static_cast<uint32_t>(c->text.size()), static_cast<uint32_t>(q.text.size()), q.line_id, q.flags};
            if (q.kind == EvLine && !q.text.empty()) {
                e.span_first = static_cast<uint32_t>(c->spans.size());
                e.span_count = 1;
                c->spans.push_back(MudSpan{e.text_off, e.text_len, {}, {}, 0});
            }
            c->text += q.text;
            c->events.push_back(e);
        }
        c->queue.clear();
        *out = {c->events.data(), c->events.size(), c->spans.data(), c->spans.size(), c->text.data(), c->text.size()};
        return Ok;
    });
}

// --- sessions ---

uint64_t mudcore_session_open(Core* c, const char* host, uint16_t port, uint32_t, const char* settings) {
    uint64_t id = 0;
    guarded(c, [&] {
        id = c->next_session++;
        c->sessions[id].settings = str(settings);
        auto now = std::chrono::duration_cast<std::chrono::milliseconds>(std::chrono::system_clock::now().time_since_epoch()).count();
        c->characters[str(settings)] = {{"id", str(settings)}, {"name", str(settings)}, {"host", str(host)}, {"port", port},
                                        {"settings_name", str(settings)}, {"last_played", now}};
        push(c, EvState, id, "", StConnecting);
        push(c, EvState, id, str(host) + ":" + std::to_string(port), StConnected);
        return Ok;
    });
    return id;
}

MudStatus mudcore_session_close(Core* c, uint64_t s) {
    return guarded(c, [&] {
        if (!c->sessions.erase(s)) return BadHandle;
        push(c, EvState, s, "", StDisconnected);
        return Ok;
    });
}

MudStatus mudcore_session_send(Core* c, uint64_t s, const uint8_t* utf8, size_t len) {
    return guarded(c, [&] {
        if (!session(c, s)) return BadHandle;
        push(c, EvLine, s, std::string(reinterpret_cast<const char*>(utf8), len), c->next_line++, CommandLine);
        return Ok;
    });
}

// Keeps one of the session's flags.
static MudStatus set_flag(Core* c, uint64_t s, bool Session::*flag, uint8_t on) {
    return guarded(c, [&] {
        auto* ss = session(c, s);
        if (!ss) return BadHandle;
        ss->*flag = on != 0;
        return Ok;
    });
}

MudStatus mudcore_session_set_trigger_debug(Core* c, uint64_t s, uint8_t on) { return set_flag(c, s, &Session::debug, on); }
MudStatus mudcore_session_set_mapping(Core* c, uint64_t s, uint8_t on) { return set_flag(c, s, &Session::mapping, on); }
MudStatus mudcore_session_set_map_always_create(Core* c, uint64_t s, uint8_t on) { return set_flag(c, s, &Session::always_create, on); }
MudStatus mudcore_map_set_confirm(Core* c, uint64_t s, uint8_t on) { return set_flag(c, s, &Session::confirm, on); }

MudStatus mudcore_session_set_triggers_enabled(Core* c, uint64_t s, uint8_t on) {
    return guarded(c, [&] {
        auto* ss = session(c, s);
        if (!ss) return BadHandle;
        ss->triggers = on != 0;
        push(c, EvTriggers, s, "", on != 0);
        return Ok;
    });
}

MudStatus mudcore_session_map_undo(Core* c, uint64_t s) {
    return guarded(c, [&] { return session(c, s) ? NotFound : BadHandle; });
}

MudStatus mudcore_session_menu_click(Core* c, uint64_t s, const char*, const char*, const char*) {
    return guarded(c, [&] { return session(c, s) ? NotFound : BadHandle; });
}

// Ties the session to a settings (or map) name.
static MudStatus attach(Core* c, uint64_t s, std::string Session::*field, const char* name) {
    return guarded(c, [&] {
        auto* ss = session(c, s);
        if (!ss) return BadHandle;
        ss->*field = str(name);
        return Ok;
    });
}

MudStatus mudcore_session_attach(Core* c, uint64_t s, const char* name) { return attach(c, s, &Session::settings, name); }

MudStatus mudcore_session_export_items(Core* c, uint64_t s, MudBlob* out) {
    return guarded(c, [&] {
        auto* ss = session(c, s);
        if (!ss) return BadHandle;
        auto it = c->trees.find(ss->settings);
        return it == c->trees.end() ? NotFound : give(it->second, out);
    });
}

// The attached tree's variables, name to value (empty when no tree is loaded under the name).
static json session_vars(Core* c, const Session& s) {
    json vars = json::object();
    auto it = c->trees.find(s.settings);
    if (it != c->trees.end())
        for (auto& item : it->second["items"])
            if (text_of(item, "kind") == "variable" && !vars.contains(text_of(item, "name"))) vars[text_of(item, "name")] = text_of(item, "value");
    return vars;
}

MudStatus mudcore_session_export_vars(Core* c, uint64_t s, MudBlob* out) {
    return guarded(c, [&] {
        auto* ss = session(c, s);
        return ss ? give(session_vars(c, *ss), out) : BadHandle;
    });
}

MudStatus mudcore_session_expand(Core* c, uint64_t s, const uint8_t* utf8, size_t len, MudBlob* out) {
    return guarded(c, [&] {
        auto* ss = session(c, s);
        if (!ss) return BadHandle;
        auto vars = session_vars(c, *ss);
        std::string in(reinterpret_cast<const char*>(utf8), len), res;
        for (size_t i = 0; i < in.size();) {
            size_t e = i + 1;
            while (in[i] == '@' && e < in.size() && (std::isalnum(static_cast<unsigned char>(in[e])) || in[e] == '_')) e++;
            auto name = in.substr(i + 1, e - i - 1);
            bool var = in[i] == '@' && vars.contains(name);
            res += var ? vars[name].get<std::string>() : in.substr(i, e - i);
            i = e;
        }
        return give(res, out);
    });
}

// --- settings ---

MudStatus mudcore_settings_load(Core* c, const char* name, const uint8_t* cbor, size_t len) {
    return guarded(c, [&] {
        auto tree = parse(cbor, len);
        if (!tree.is_object() || !tree.value("items", json()).is_array()) return BadArg;
        c->trees[str(name)] = tree;
        return Ok;
    });
}

MudStatus mudcore_settings_query(Core* c, const char* name, MudBlob* out) {
    return guarded(c, [&] {
        auto it = c->trees.find(str(name));
        return it == c->trees.end() ? NotFound : give(it->second, out);
    });
}

MudStatus mudcore_settings_update_item(Core* c, const char* name, const uint8_t* cbor, size_t len) {
    return guarded(c, [&] {
        auto item = parse(cbor, len);
        if (!item.is_object()) return BadArg;
        auto& items = c->trees.emplace(str(name), empty_tree()).first->second["items"];
        auto same = std::find_if(items.begin(), items.end(), [&](const json& x) { return text_of(x, "id") == text_of(item, "id"); });
        if (same != items.end()) *same = item;
        else items.push_back(item);
        if (text_of(item, "kind") == "class") to_attached(c, &Session::settings, str(name), EvClass, text_of(item, "name"), flag_of(item, "enabled"));
        return Ok;
    });
}

MudStatus mudcore_settings_import_file(Core* c, const char* path, MudBlob* out) {
    return guarded(c, [&] {
        json tree;
        return import_zmud(str(path), tree) ? give(tree, out) : ImportFailed;
    });
}

// The base items that the own tree does not redefine (same slot), then the own items.
MudStatus mudcore_settings_merge(Core* c, const uint8_t* base, size_t base_len, const uint8_t* own, size_t own_len, MudBlob* out) {
    return guarded(c, [&] {
        auto b = parse(base, base_len), o = parse(own, own_len);
        std::set<std::string> mine;
        for (auto& it : o.at("items")) mine.insert(left_key(it));
        auto merged = empty_tree();
        for (auto& it : b.at("items"))
            if (!mine.count(left_key(it))) merged["items"].push_back(it);
        for (auto& it : o.at("items")) merged["items"].push_back(it);
        return give(merged, out);
    });
}

MudStatus mudcore_settings_keys(Core* c, const uint8_t* cbor, size_t len, MudBlob* out) {
    return guarded(c, [&] {
        json keys = json::object(), tree = parse(cbor, len);
        for (auto it : tree.at("items")) {
            auto id = text_of(it, "id"), left = left_key(it);
            bool on = flag_of(it, "enabled");
            it.erase("id");
            keys[id] = {{"left", left}, {"full", left + "|" + it.dump() + "|en:" + (on ? "True" : "False")}};
        }
        return give(keys, out);
    });
}

MudStatus mudcore_characters_list(Core* c, MudBlob* out) {
    return guarded(c, [&] {
        json rows = json::array();
        for (auto& [name, row] : c->characters) rows.push_back(row);
        return give(rows, out);
    });
}

MudStatus mudcore_classstates_read(Core* c, const uint8_t*, size_t, MudBlob*) {
    return guarded(c, [&] { return NotFound; });
}

// --- phone transfer ---

int mudcore_phone_start(Core* c, const char* character, const uint8_t* settings, size_t settings_len, const uint8_t* map, size_t map_len) {
    auto bundle = json::to_cbor(json{{"character", str(character)},
                                     {"settings", json::binary(std::vector<uint8_t>(settings, settings + settings_len))},
                                     {"map", json::binary(std::vector<uint8_t>(map, map + map_len))}});
    return phone_start(c, std::string(bundle.begin(), bundle.end()));
}

int mudcore_phone_start_bundle(Core* c, const char*, const uint8_t* bundle, size_t len) {
    return phone_start(c, std::string(reinterpret_cast<const char*>(bundle), len));
}

MudStatus mudcore_phone_url(Core* c, const char* host, MudBlob* out) {
    return guarded(c, [&] {
        return c->listen_fd < 0 ? NotFound : give("http://" + str(host) + ":" + std::to_string(c->port) + "/", out);
    });
}

MudStatus mudcore_phone_stop(Core* c) {
    return guarded(c, [&] { phone_stop(c); return Ok; });
}

// --- maps ---

MudStatus mudcore_map_load(Core* c, const char* name, const uint8_t* cbor, size_t len) {
    return guarded(c, [&] {
        auto map = parse(cbor, len);
        if (!map.is_object()) return BadArg;
        c->maps[str(name)] = map;
        return Ok;
    });
}

MudStatus mudcore_map_import_file(Core* c, const char* path, const char* name) {
    return guarded(c, [&] {
        std::ifstream in(str(path), std::ios::binary);
        std::vector<uint8_t> bytes((std::istreambuf_iterator<char>(in)), std::istreambuf_iterator<char>());
        auto map = json::from_cbor(bytes, true, false);
        for (auto key : {"zones", "rooms", "exits"})
            if (!map.is_object() || !map.value(key, json()).is_array()) return ImportFailed;
        c->maps[str(name)] = map;
        return Ok;
    });
}

MudStatus mudcore_map_get(Core* c, const char* name, MudBlob* out) {
    return guarded(c, [&] {
        MAP_OR_NOTFOUND(m, name);
        return give(m, out);
    });
}

MudStatus mudcore_map_list_zones(Core* c, const char* name, MudBlob* out) {
    return guarded(c, [&] {
        MAP_OR_NOTFOUND(m, name);
        return give(m["zones"], out);
    });
}

MudStatus mudcore_map_get_zone(Core* c, const char* name, int64_t zone, MudBlob* out) {
    return guarded(c, [&] {
        MAP_OR_NOTFOUND(m, name);
        json* z = find(m["zones"], zone);
        if (!z) return NotFound;
        json part = m;
        part["zones"] = json::array({*z});
        part["rooms"] = json::array();
        part["exits"] = json::array();
        std::set<int64_t> ids;
        for (auto& r : m["rooms"])
            if (id_of(r, "zone_id") == zone) part["rooms"].push_back(r), ids.insert(id_of(r, "id"));
        for (auto& e : m["exits"])
            if (ids.count(id_of(e, "from_id"))) part["exits"].push_back(e);
        return give(part, out);
    });
}

MudStatus mudcore_map_attach(Core* c, uint64_t s, const char* name) { return attach(c, s, &Session::map, name); }

MudStatus mudcore_map_get_current_room(Core* c, const char* name, int64_t* room) {
    return guarded(c, [&] {
        auto it = c->current.find(str(name));
        if (it == c->current.end()) return NotFound;
        *room = it->second;
        return Ok;
    });
}

MudStatus mudcore_map_set_current_room(Core* c, const char* name, int64_t room) {
    return guarded(c, [&] {
        MAP_OR_NOTFOUND(m, name);
        ROOM_OR_NOTFOUND(r, m, room);
        c->current[str(name)] = room;
        to_attached(c, &Session::map, str(name), EvLocation, "", static_cast<uint64_t>(room));
        return Ok;
    });
}

// Cheapest route over enabled rooms, each exit costing its distance and at least 1.
MudStatus mudcore_map_find_path(Core* c, const char* name, int64_t from, int64_t to, MudBlob* out) {
    return guarded(c, [&] {
        MAP_OR_NOTFOUND(m, name);
        json* target = find(m["rooms"], to);
        if (!find(m["rooms"], from) || !target || !flag_of(*target, "enabled")) return NotFound;
        std::map<int64_t, int64_t> dist{{from, 0}};
        std::map<int64_t, std::pair<int64_t, const json*>> prev;
        std::priority_queue<std::pair<int64_t, int64_t>, std::vector<std::pair<int64_t, int64_t>>, std::greater<>> queue;
        queue.push({0, from});
        while (!queue.empty()) {
            auto [d, cur] = queue.top();
            queue.pop();
            if (cur == to) break;
            if (d > dist[cur]) continue;
            for (auto& e : m["exits"]) {
                int64_t dst = id_of(e, "to_id");
                json* room = id_of(e, "from_id") == cur && dst != cur ? find(m["rooms"], dst) : nullptr;
                if (!room || !flag_of(*room, "enabled") || exit_command(e).empty()) continue;
                int64_t nd = d + std::max<int64_t>(id_of(e, "distance"), 1);
                if (dist.count(dst) && nd >= dist[dst]) continue;
                dist[dst] = nd;
                prev[dst] = {cur, &e};
                queue.push({nd, dst});
            }
        }
        if (from != to && !prev.count(to)) return NotFound;
        std::vector<int64_t> rooms{to};
        std::vector<std::string> cmds;
        for (int64_t cur = to; cur != from; cur = prev[cur].first) {
            auto sends = send_commands(*prev[cur].second);
            cmds.insert(cmds.begin(), sends.begin(), sends.end());
            rooms.insert(rooms.begin(), prev[cur].first);
        }
        return give(json{{"rooms", rooms}, {"commands", cmds}}, out);
    });
}

MudStatus mudcore_map_set_room_name(Core* c, const char* map, int64_t room, const char* short_name) {
    return guarded(c, [&] {
        MAP_OR_NOTFOUND(m, map);
        ROOM_OR_NOTFOUND(r, m, room);
        auto name = trim(str(short_name));
        (*r)["short_name"] = name.empty() ? json(nullptr) : json(name);
        edited(c, map, room);
        return Ok;
    });
}

MudStatus mudcore_map_set_room_color(Core* c, const char* map, int64_t room, int32_t color) {
    return guarded(c, [&] {
        MAP_OR_NOTFOUND(m, map);
        ROOM_OR_NOTFOUND(r, m, room);
        (*r)["color"] = color == NoColor ? json(nullptr) : json(color);
        edited(c, map, room);
        return Ok;
    });
}

// As InMemoryCore: blank patterns become null, list entries are trimmed and empty ones dropped.
MudStatus mudcore_map_set_config(Core* c, const char* map, const uint8_t* cbor, size_t len) {
    return guarded(c, [&] {
        MAP_OR_NOTFOUND(m, map);
        auto cfg = parse(cbor, len);
        json& into = m["config"];
        for (auto key : {"room_name_pattern", "exits_pattern", "prompt_pattern"})
            into[key] = trim(text_of(cfg, key)).empty() ? json(nullptr) : json(trim(text_of(cfg, key)));
        for (auto key : {"use_description", "require_exits", "match_exits"}) into[key] = flag_of(cfg, key);
        for (auto key : {"failure_patterns", "ignore_patterns"}) {
            into[key] = json::array();
            for (auto& p : cfg.value(key, json::array()))
                if (!trim(p.get<std::string>()).empty()) into[key].push_back(trim(p.get<std::string>()));
        }
        edited(c, map, 0);
        return Ok;
    });
}

MudStatus mudcore_map_set_legend(Core* c, const char* map, const uint8_t* cbor, size_t len) {
    return guarded(c, [&] {
        MAP_OR_NOTFOUND(m, map);
        auto legend = parse(cbor, len);
        if (!legend.is_array()) return BadArg;
        m["legend"] = legend;
        edited(c, map, 0);
        return Ok;
    });
}

MudStatus mudcore_map_add_zone(Core* c, const char* map, const char* name, int64_t* out_id) {
    return guarded(c, [&] {
        MAP_OR_NOTFOUND(m, map);
        json& zones = m["zones"];
        auto inc = [&](const char* key) { return zones.empty() || id_of(zones[0], key) == 0 ? int64_t(200) : id_of(zones[0], key); };
        *out_id = next_id(zones);
        zones.push_back({{"id", *out_id}, {"name", str(name)}, {"desc", nullptr}, {"min_x", 0}, {"min_y", 0}, {"min_z", 0}, {"max_x", 0},
                         {"max_y", 0}, {"max_z", 0}, {"grid_x_inc", inc("grid_x_inc")}, {"grid_y_inc", inc("grid_y_inc")}, {"color", nullptr}});
        edited(c, map, 0);
        return Ok;
    });
}

MudStatus mudcore_map_rename_zone(Core* c, const char* map, int64_t zone, const char* name) {
    return guarded(c, [&] {
        MAP_OR_NOTFOUND(m, map);
        json* z = find(m["zones"], zone);
        if (!z) return NotFound;
        (*z)["name"] = str(name);
        edited(c, map, 0);
        return Ok;
    });
}

// A zone that still holds rooms stays (BadArg).
MudStatus mudcore_map_delete_zone(Core* c, const char* map, int64_t zone) {
    return guarded(c, [&] {
        MAP_OR_NOTFOUND(m, map);
        if (!find(m["zones"], zone)) return NotFound;
        for (auto& r : m["rooms"])
            if (id_of(r, "zone_id") == zone) return BadArg;
        auto& zones = m["zones"];
        zones.erase(std::find_if(zones.begin(), zones.end(), [&](const json& z) { return id_of(z, "id") == zone; }));
        edited(c, map, 0);
        return Ok;
    });
}

// Moves the listed rooms that exist into the zone, shifted by dx, dy; auto_offset is not used.
MudStatus mudcore_map_set_rooms_zone(Core* c, const char* map, const uint8_t* cbor, size_t len, size_t* moved) {
    return guarded(c, [&] {
        MAP_OR_NOTFOUND(m, map);
        auto req = parse(cbor, len);
        int64_t zone = id_of(req, "zone_id");
        if (!find(m["zones"], zone)) return NotFound;
        std::set<int64_t> wanted;
        for (auto& id : req.value("room_ids", json::array())) wanted.insert(id.get<int64_t>());
        *moved = 0;
        for (auto& r : m["rooms"]) {
            if (!wanted.count(id_of(r, "id"))) continue;
            r["zone_id"] = zone;
            r["x"] = id_of(r, "x") + id_of(req, "dx");
            r["y"] = id_of(r, "y") + id_of(req, "dy");
            ++*moved;
        }
        if (*moved) edited(c, map, 0);
        return Ok;
    });
}

// Removes the room and every exit leaving or reaching it.
MudStatus mudcore_map_delete_room(Core* c, const char* map, int64_t room) {
    return guarded(c, [&] {
        MAP_OR_NOTFOUND(m, map);
        ROOM_OR_NOTFOUND(r, m, room);
        auto& rooms = m["rooms"];
        rooms.erase(rooms.begin() + (r - &rooms[0]));
        json kept = json::array();
        for (auto& e : m["exits"])
            if (id_of(e, "from_id") != room && id_of(e, "to_id") != room) kept.push_back(e);
        m["exits"] = kept;
        edited(c, map, room);
        return Ok;
    });
}

MudStatus mudcore_map_move_room(Core* c, const char* map, int64_t room, int32_t x, int32_t y, int32_t z) {
    return guarded(c, [&] {
        MAP_OR_NOTFOUND(m, map);
        ROOM_OR_NOTFOUND(r, m, room);
        (*r)["x"] = x, (*r)["y"] = y, (*r)["z"] = z;
        edited(c, map, room);
        return Ok;
    });
}

// As InMemoryCore: absorb's exits move to keep, exits between the two go, and an exit leaving
// absorb in a direction keep already uses (for another room) loses to keep's own.
MudStatus mudcore_map_merge_rooms(Core* c, const char* map, int64_t keep, int64_t absorb) {
    return guarded(c, [&] {
        if (keep == absorb) return BadArg;
        MAP_OR_NOTFOUND(m, map);
        ROOM_OR_NOTFOUND(a, m, absorb);
        if (!find(m["rooms"], keep)) return NotFound;
        std::set<std::string> keep_dirs;
        for (auto& e : m["exits"])
            if (id_of(e, "from_id") == keep && id_of(e, "to_id") != absorb && text_of(e, "dir") != "special") keep_dirs.insert(text_of(e, "dir"));
        json exits = json::array();
        for (auto e : m["exits"]) {
            bool from_absorb = id_of(e, "from_id") == absorb, to_absorb = id_of(e, "to_id") == absorb;
            if (from_absorb) e["from_id"] = keep;
            if (to_absorb) e["to_id"] = keep;
            if ((from_absorb || to_absorb) && id_of(e, "from_id") == keep && id_of(e, "to_id") == keep) continue;
            if (from_absorb && text_of(e, "dir") != "special" && keep_dirs.count(text_of(e, "dir"))) continue;
            exits.push_back(e);
        }
        m["exits"] = exits;
        auto& rooms = m["rooms"];
        rooms.erase(rooms.begin() + (a - &rooms[0]));
        auto cur = c->current.find(str(map));
        if (cur != c->current.end() && cur->second == absorb) cur->second = keep;
        edited(c, map, keep);
        return Ok;
    });
}

MudStatus mudcore_map_set_exit_command(Core* c, const char* map, int64_t exit, const char* command) {
    return guarded(c, [&] {
        MAP_OR_NOTFOUND(m, map);
        json* e = find(m["exits"], exit);
        if (!e) return NotFound;
        auto cmd = trim(str(command));
        (*e)["name"] = cmd.empty() ? json(nullptr) : json(cmd);
        edited(c, map, id_of(*e, "from_id"));
        return Ok;
    });
}

// Points the exit at `to`; two-way replaces to's exit in the opposite direction with one back.
MudStatus mudcore_map_set_exit_target(Core* c, const char* map, int64_t exit, int64_t to, int32_t two_way) {
    return guarded(c, [&] {
        MAP_OR_NOTFOUND(m, map);
        json* e = find(m["exits"], exit);
        if (!e || !find(m["rooms"], to)) return NotFound;
        int64_t from = id_of(*e, "from_id");
        if (from == to) return BadArg;
        (*e)["to_id"] = to;
        auto back = opposite(text_of(*e, "dir"));
        if (two_way && !back.empty()) {
            json exits = json::array();
            for (auto& x : m["exits"])
                if (id_of(x, "from_id") != to || text_of(x, "dir") != back) exits.push_back(x);
            exits.push_back({{"id", next_id(exits)}, {"from_id", to}, {"to_id", from}, {"dir", back}, {"kind", "normal"}, {"name", nullptr},
                             {"param", nullptr}, {"label", nullptr}, {"distance", 0}, {"color", nullptr}, {"script", nullptr}, {"tested", false}});
            m["exits"] = exits;
        }
        edited(c, map, from);
        return Ok;
    });
}

// Removes the exit and, both ways, the exit that leads straight back in the opposite direction.
MudStatus mudcore_map_delete_exit(Core* c, const char* map, int64_t exit, int32_t both_ways, size_t* removed) {
    return guarded(c, [&] {
        MAP_OR_NOTFOUND(m, map);
        json* e = find(m["exits"], exit);
        if (!e) return NotFound;
        int64_t from = id_of(*e, "from_id"), to = id_of(*e, "to_id"), partner = 0;
        auto back = opposite(text_of(*e, "dir"));
        if (both_ways && to != 0 && !back.empty())
            for (auto& x : m["exits"])
                if (!partner && id_of(x, "id") != exit && id_of(x, "from_id") == to && id_of(x, "to_id") == from && text_of(x, "dir") == back)
                    partner = id_of(x, "id");
        json exits = json::array();
        for (auto& x : m["exits"])
            if (id_of(x, "id") != exit && (!partner || id_of(x, "id") != partner)) exits.push_back(x);
        m["exits"] = exits;
        *removed = partner ? 2 : 1;
        edited(c, map, from);
        return Ok;
    });
}

// Rebuilds the All and Walk entries first; the room's other script entries keep their order.
MudStatus mudcore_map_set_room_script(Core* c, const char* map, int64_t room, const char* all, const char* walk) {
    return guarded(c, [&] {
        MAP_OR_NOTFOUND(m, map);
        ROOM_OR_NOTFOUND(r, m, room);
        std::vector<std::string> entries;
        if (!str(all).empty()) entries.push_back("All\x1e" + str(all));
        if (!str(walk).empty()) entries.push_back("Walk\x1e" + str(walk));
        std::stringstream ss(text_of(*r, "script"));
        for (std::string entry; std::getline(ss, entry, '\x1d');) {
            auto label = entry.substr(0, entry.find('\x1e'));
            std::transform(label.begin(), label.end(), label.begin(), ::tolower);
            if (!entry.empty() && label != "all" && label != "walk") entries.push_back(entry);
        }
        std::string script;
        for (auto& entry : entries) script += (script.empty() ? "" : "\x1d") + entry;
        (*r)["script"] = script;
        edited(c, map, room);
        return Ok;
    });
}

} // extern "C"
