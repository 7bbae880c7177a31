/*
 * Stand-in for the native WebRTC data-channel library `drarilia-datachannel`, which no package
 * serves. It implements the rtc* calls that RtcNative (src/NativeDataChannel.cs) imports, with the
 * same Configuration layout and callback signatures, and does the real work over loopback: each
 * peer connection listens on 127.0.0.1, its description and candidate name that port, and once the
 * offerer has the answer it connects over one TCP connection that carries every data channel.
 * There is no ICE, DTLS or SCTP: this serves tests and local runs, not the internet.
 *
 * Frames on the wire: type (1 byte), stream (4 bytes), length (4 bytes, big endian), payload.
 * Callbacks come from this library's own threads. Objects are never freed, so a late callback
 * never touches freed memory; deleted objects are marked and stay silent.
 */
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
enum { ERR_INVALID = -1, ERR_FAILURE = -2, ERR_NOT_AVAIL = -3, ERR_TOO_SMALL = -4 };
enum { STATE_CONNECTED = 2, STATE_FAILED = 4, STATE_CLOSED = 5, GATHERING_COMPLETE = 2 };
enum { FRAME_HELLO = 0, FRAME_OPEN = 1, FRAME_DATA = 2, FRAME_CLOSE = 3 };
#define MAX_OBJECTS 65536

typedef struct {
    const char **iceServers; int iceServersCount; const char *proxyServer; const char *bindAddress;
    int certificateType; int iceTransportPolicy; char enableIceTcp, enableIceUdpMux, disableAutoNegotiation,
    forceMediaTransport; unsigned short portRangeBegin, portRangeEnd; int mtu; int maxMessageSize;
} Configuration;

typedef void (*DescriptionCallback)(int, const char *, const char *, void *);
typedef void (*CandidateCallback)(int, const char *, const char *, void *);
typedef void (*StateCallback)(int, int, void *);
typedef void (*ChannelCallback)(int, int, void *);
typedef void (*NotifyCallback)(int, void *);
typedef void (*ErrorCallback)(int, const char *, void *);
typedef void (*MessageCallback)(int, const char *, int, void *);

typedef struct frame { struct frame *next; struct channel *channel; uint8_t type; uint32_t stream, length; char data[]; } frame;

typedef struct channel {
    int id, pc, open, closed, deleted, announced; uint32_t stream; long buffered; char label[256];
    NotifyCallback onOpen, onClosed; ErrorCallback onError; MessageCallback onMessage;
} channel;

typedef struct peer {
    int id, offerer, listener, listening, fd, connecting, connected, deleted, closing, finished, maxMessage, localPort, remotePort;
    char token[33], remoteToken[33], remoteHost[64];
    frame *head, *tail; pthread_cond_t wake;
    DescriptionCallback onDescription; CandidateCallback onCandidate; StateCallback onState, onGathering; ChannelCallback onChannel;
} peer;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static void *objects[MAX_OBJECTS];
static char kinds[MAX_OBJECTS];
static int nextId = 1;

/* Peer connections and data channels take their ids from one counter. */
static int add(void *object, char kind) {
    if (nextId >= MAX_OBJECTS) return ERR_FAILURE;
    objects[nextId] = object; kinds[nextId] = kind;
    return nextId++;
}
static peer *findPeer(int id) { return id > 0 && id < MAX_OBJECTS && kinds[id] == 'p' && !((peer *)objects[id])->deleted ? objects[id] : NULL; }
static channel *findChannel(int id) { return id > 0 && id < MAX_OBJECTS && kinds[id] == 'c' && !((channel *)objects[id])->deleted ? objects[id] : NULL; }

static int writeAll(int fd, const void *data, size_t size) {
    const char *p = data;
    while (size > 0) { ssize_t n = send(fd, p, size, MSG_NOSIGNAL); if (n <= 0) { if (n < 0 && errno == EINTR) continue; return -1; } p += n; size -= n; }
    return 0;
}
static int readAll(int fd, void *data, size_t size) {
    char *p = data; size_t total = 0;
    while (total < size) { ssize_t n = recv(fd, p + total, size - total, 0); if (n < 0 && errno == EINTR) continue; if (n <= 0) return total == 0 && n == 0 ? 0 : -1; total += n; }
    return 1;
}

/* Queues a frame for the writer thread; the caller holds the lock. */
static void enqueue(peer *p, channel *c, uint8_t type, uint32_t stream, const void *data, uint32_t length) {
    frame *f = malloc(sizeof(frame) + length);
    f->next = NULL; f->channel = c; f->type = type; f->stream = stream; f->length = length;
    if (length) memcpy(f->data, data, length);
    if (c && type == FRAME_DATA) c->buffered += length;
    if (p->tail) p->tail->next = f; else p->head = f;
    p->tail = f;
    pthread_cond_signal(&p->wake);
}

static void announce(peer *p, channel *c) {
    c->announced = 1;
    c->stream = (uint32_t)c->id | (p->offerer ? 0 : 0x80000000u);
    enqueue(p, c, FRAME_OPEN, c->stream, c->label, (uint32_t)strlen(c->label));
}

/* The reader and the writer each finish once; the second one closes the socket and forgets its
   number, so a later delete cannot shut a socket that has since reused it. */
static void finish(peer *p) {
    pthread_mutex_lock(&lock);
    if (++p->finished == 2) { close(p->fd); p->fd = -1; }
    pthread_mutex_unlock(&lock);
}

/* Sends queued frames in order; a local channel opens once its announcement is written. After a
   delete it drains the queue, so close frames still reach the peer, then shuts the socket. */
static void *writer(void *argument) {
    peer *p = argument;
    int failed = 0;
    for (;;) {
        pthread_mutex_lock(&lock);
        while (!p->head && !p->closing) pthread_cond_wait(&p->wake, &lock);
        frame *f = p->head;
        if (!f) { pthread_mutex_unlock(&lock); break; }
        p->head = f->next; if (!p->head) p->tail = NULL;
        pthread_mutex_unlock(&lock);
        unsigned char header[9] = { f->type, f->stream >> 24, f->stream >> 16, f->stream >> 8, f->stream,
                                    f->length >> 24, f->length >> 16, f->length >> 8, f->length };
        if (!failed && (writeAll(p->fd, header, 9) || writeAll(p->fd, f->data, f->length))) failed = 1;
        NotifyCallback opened = NULL; int id = 0;
        pthread_mutex_lock(&lock);
        if (f->channel && f->type == FRAME_DATA) f->channel->buffered -= f->length;
        if (f->channel && f->type == FRAME_OPEN && !failed && !f->channel->deleted && !f->channel->closed) {
            f->channel->open = 1; opened = f->channel->onOpen; id = f->channel->id;
        }
        pthread_mutex_unlock(&lock);
        if (opened) opened(id, NULL);
        free(f);
    }
    shutdown(p->fd, SHUT_RDWR);
    finish(p);
    return NULL;
}

static channel *byStream(peer *p, uint32_t stream) {
    for (int i = 1; i < nextId; i++)
        if (kinds[i] == 'c' && !((channel *)objects[i])->deleted && ((channel *)objects[i])->pc == p->id && ((channel *)objects[i])->stream == stream) return objects[i];
    return NULL;
}

/* Runs the connection once authenticated: reports it, announces waiting channels, then reads. */
static void serve(peer *p) {
    pthread_t thread;
    pthread_mutex_lock(&lock);
    if (p->deleted) { close(p->fd); p->fd = -1; pthread_mutex_unlock(&lock); return; }
    p->connected = 1;
    for (int i = 1; i < nextId; i++)
        if (kinds[i] == 'c' && ((channel *)objects[i])->pc == p->id && !((channel *)objects[i])->deleted && !((channel *)objects[i])->announced) announce(p, objects[i]);
    StateCallback state = p->onState;
    pthread_mutex_unlock(&lock);
    pthread_create(&thread, NULL, writer, p); pthread_detach(thread);
    if (state) state(p->id, STATE_CONNECTED, NULL);
    int result;
    for (;;) {
        unsigned char header[9];
        if ((result = readAll(p->fd, header, 9)) <= 0) break;
        uint32_t stream = (uint32_t)header[1] << 24 | header[2] << 16 | header[3] << 8 | header[4];
        uint32_t length = (uint32_t)header[5] << 24 | header[6] << 16 | header[7] << 8 | header[8];
        if (length > 16 * 1024 * 1024) { result = -1; break; }
        char *data = malloc(length + 1);
        if (length && readAll(p->fd, data, length) <= 0) { free(data); result = -1; break; }
        data[length] = 0;
        pthread_mutex_lock(&lock);
        channel *c = p->deleted ? NULL : byStream(p, stream);
        if (header[0] == FRAME_OPEN && !p->deleted && !c) {
            /* The peer announced a channel: report it, then report it open. */
            c = calloc(1, sizeof(channel));
            c->pc = p->id; c->stream = stream; c->open = c->announced = 1;
            snprintf(c->label, sizeof c->label, "%s", data);
            int id = c->id = add(c, 'c');
            ChannelCallback announced = p->onChannel;
            pthread_mutex_unlock(&lock);
            if (id > 0 && announced) announced(p->id, id, NULL);
            pthread_mutex_lock(&lock);
            NotifyCallback opened = c->deleted ? NULL : c->onOpen;
            pthread_mutex_unlock(&lock);
            if (opened) opened(id, NULL);
        } else if (header[0] == FRAME_DATA && c && !c->closed) {
            MessageCallback message = c->onMessage; int id = c->id;
            pthread_mutex_unlock(&lock);
            if (message) message(id, data, (int)length, NULL);
        } else if (header[0] == FRAME_CLOSE && c && !c->closed) {
            c->closed = 1; c->open = 0;
            NotifyCallback closed = c->onClosed; int id = c->id;
            pthread_mutex_unlock(&lock);
            if (closed) closed(id, NULL);
        } else pthread_mutex_unlock(&lock);
        free(data);
    }
    /* The link ended: a clean end of stream reports closed, anything else failed. */
    pthread_mutex_lock(&lock);
    StateCallback ended = p->deleted ? NULL : p->onState;
    p->connected = 0; p->closing = 1; pthread_cond_signal(&p->wake);
    pthread_mutex_unlock(&lock);
    if (ended) ended(p->id, result == 0 ? STATE_CLOSED : STATE_FAILED, NULL);
    for (int i = 1; i < nextId; i++) {
        pthread_mutex_lock(&lock);
        channel *c = kinds[i] == 'c' ? objects[i] : NULL;
        NotifyCallback closed = NULL;
        if (c && c->pc == p->id && !c->deleted && !c->closed) { c->closed = 1; c->open = 0; closed = p->deleted ? NULL : c->onClosed; }
        pthread_mutex_unlock(&lock);
        if (closed) closed(i, NULL);
    }
    finish(p);
}

/* Each side proves it holds the other's description: the hello names both tokens. */
static int hello(peer *p, int fd, int first) {
    unsigned char header[9]; char tokens[64], expected[64];
    memcpy(expected, p->token, 32); memcpy(expected + 32, p->remoteToken, 32);
    memcpy(tokens, p->remoteToken, 32); memcpy(tokens + 32, p->token, 32);
    unsigned char out[9] = { FRAME_HELLO, 0, 0, 0, 0, 0, 0, 0, 64 };
    if (first && (writeAll(fd, out, 9) || writeAll(fd, tokens, 64))) return -1;
    if (readAll(fd, header, 9) <= 0 || header[0] != FRAME_HELLO || header[8] != 64 || readAll(fd, tokens, 64) <= 0) return -1;
    if (memcmp(tokens, expected, 64)) return -1;
    if (!first) { memcpy(tokens, p->remoteToken, 32); memcpy(tokens + 32, p->token, 32); if (writeAll(fd, out, 9) || writeAll(fd, tokens, 64)) return -1; }
    return 0;
}

static void *dial(void *argument) {
    peer *p = argument;
    struct sockaddr_in address = { .sin_family = AF_INET, .sin_port = htons(p->remotePort) };
    int fd = socket(AF_INET, SOCK_STREAM, 0), one = 1;
    setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
    if (inet_pton(AF_INET, p->remoteHost, &address.sin_addr) != 1 || connect(fd, (struct sockaddr *)&address, sizeof address) || hello(p, fd, 1)) {
        close(fd);
        pthread_mutex_lock(&lock);
        StateCallback state = p->deleted ? NULL : p->onState;
        pthread_mutex_unlock(&lock);
        if (state) state(p->id, STATE_FAILED, NULL);
        return NULL;
    }
    p->fd = fd;
    serve(p);
    return NULL;
}

static void *listen_(void *argument) {
    peer *p = argument;
    int listener = p->listener, one = 1;
    for (;;) {
        int fd = accept(listener, NULL, NULL);
        if (fd < 0 && errno == EINTR) continue;
        if (fd >= 0) { setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one); if (hello(p, fd, 0)) { close(fd); continue; } }
        pthread_mutex_lock(&lock);
        p->listening = 0; p->listener = -1; p->fd = fd;
        pthread_mutex_unlock(&lock);
        close(listener);
        if (fd >= 0) serve(p);
        return NULL;
    }
}

/* The offerer dials once it has the answer and an address. */
static void maybeDial(peer *p) {
    if (p->offerer != 1 || p->connecting || !p->remoteToken[0] || !p->remotePort) return;
    p->connecting = 1;
    pthread_t thread; pthread_create(&thread, NULL, dial, p); pthread_detach(thread);
}

static void parseCandidate(peer *p, const char *line) {
    const char *start = strstr(line, "candidate:");
    char host[64]; int port;
    if (start && strstr(start, " typ ") && sscanf(start + 10, "%*s %*s %*s %*s %63s %d", host, &port) == 2 && port > 0 && port < 65536) {
        snprintf(p->remoteHost, sizeof p->remoteHost, "%s", host); p->remotePort = port;
    }
}

EXPORT int rtcCreatePeerConnection(const Configuration *config) {
    peer *p = calloc(1, sizeof(peer));
    struct sockaddr_in address = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    socklen_t size = sizeof address;
    p->listener = socket(AF_INET, SOCK_STREAM, 0);
    if (bind(p->listener, (struct sockaddr *)&address, size) || listen(p->listener, 4) || getsockname(p->listener, (struct sockaddr *)&address, &size)) {
        close(p->listener); free(p); return ERR_FAILURE;
    }
    p->localPort = ntohs(address.sin_port); p->fd = -1; p->offerer = -1;
    p->maxMessage = config && config->maxMessageSize > 0 ? config->maxMessageSize : 65536;
    FILE *random = fopen("/dev/urandom", "rb"); unsigned char bytes[16];
    if (!random || fread(bytes, 1, 16, random) != 16) { if (random) fclose(random); close(p->listener); free(p); return ERR_FAILURE; }
    fclose(random);
    for (int i = 0; i < 16; i++) sprintf(p->token + 2 * i, "%02x", bytes[i]);
    pthread_cond_init(&p->wake, NULL);
    pthread_mutex_lock(&lock);
    int id = p->id = add(p, 'p');
    pthread_mutex_unlock(&lock);
    return id;
}

EXPORT int rtcDeletePeerConnection(int pc) {
    pthread_mutex_lock(&lock);
    peer *p = findPeer(pc);
    if (!p) { pthread_mutex_unlock(&lock); return ERR_INVALID; }
    p->deleted = p->closing = 1;
    for (int i = 1; i < nextId; i++)
        if (kinds[i] == 'c' && ((channel *)objects[i])->pc == pc) ((channel *)objects[i])->deleted = 1;
    if (p->listening) shutdown(p->listener, SHUT_RDWR);
    else if (p->listener >= 0) { close(p->listener); p->listener = -1; }
    if (!p->connected && p->fd >= 0) shutdown(p->fd, SHUT_RDWR);
    pthread_cond_signal(&p->wake);
    pthread_mutex_unlock(&lock);
    return 0;
}

EXPORT int rtcDeleteDataChannel(int dc) {
    pthread_mutex_lock(&lock);
    channel *c = findChannel(dc);
    if (!c) { pthread_mutex_unlock(&lock); return ERR_INVALID; }
    peer *p = objects[c->pc];
    if (c->announced && !c->closed && p->connected && !p->deleted) enqueue(p, NULL, FRAME_CLOSE, c->stream, NULL, 0);
    c->deleted = c->closed = 1; c->open = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

#define SETTER(name, kind, find, field) \
    EXPORT int name(int id, kind callback) { \
        pthread_mutex_lock(&lock); void *o = find(id); if (o) ((__typeof__(find(0)))o)->field = callback; \
        pthread_mutex_unlock(&lock); return o ? 0 : ERR_INVALID; }
SETTER(rtcSetLocalDescriptionCallback, DescriptionCallback, findPeer, onDescription)
SETTER(rtcSetLocalCandidateCallback, CandidateCallback, findPeer, onCandidate)
SETTER(rtcSetStateChangeCallback, StateCallback, findPeer, onState)
SETTER(rtcSetGatheringStateChangeCallback, StateCallback, findPeer, onGathering)
SETTER(rtcSetDataChannelCallback, ChannelCallback, findPeer, onChannel)
SETTER(rtcSetOpenCallback, NotifyCallback, findChannel, onOpen)
SETTER(rtcSetClosedCallback, NotifyCallback, findChannel, onClosed)
SETTER(rtcSetErrorCallback, ErrorCallback, findChannel, onError)
SETTER(rtcSetMessageCallback, MessageCallback, findChannel, onMessage)

/* Reports the description, then its one candidate, then that gathering is complete. */
typedef struct { peer *p; char type[8]; char sdp[512]; char candidate[128]; } described;
static void *describe(void *argument) {
    described *d = argument; peer *p = d->p;
    pthread_mutex_lock(&lock);
    DescriptionCallback description = p->deleted ? NULL : p->onDescription;
    pthread_mutex_unlock(&lock);
    if (description) description(p->id, d->sdp, d->type, NULL);
    pthread_mutex_lock(&lock);
    CandidateCallback candidate = p->deleted ? NULL : p->onCandidate;
    StateCallback gathering = p->deleted ? NULL : p->onGathering;
    pthread_mutex_unlock(&lock);
    if (candidate) candidate(p->id, d->candidate, "0", NULL);
    if (gathering) gathering(p->id, GATHERING_COMPLETE, NULL);
    free(d);
    return NULL;
}

EXPORT int rtcSetLocalDescription(int pc, const char *type) {
    pthread_mutex_lock(&lock);
    peer *p = findPeer(pc);
    int offer = type && !strcmp(type, "offer");
    if (!p || !type || (!offer && strcmp(type, "answer")) || (!offer && !p->remoteToken[0])) { pthread_mutex_unlock(&lock); return ERR_INVALID; }
    p->offerer = offer;
    described *d = calloc(1, sizeof(described));
    d->p = p; snprintf(d->type, sizeof d->type, "%s", type);
    snprintf(d->candidate, sizeof d->candidate, "a=candidate:1 1 TCP 2122260223 127.0.0.1 %d typ host", p->localPort);
    snprintf(d->sdp, sizeof d->sdp, "v=0\r\no=- %s 0 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\nm=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\n"
             "c=IN IP4 127.0.0.1\r\na=mid:0\r\na=ice-ufrag:%s\r\n%s\r\n", p->token, p->token, d->candidate);
    pthread_t thread;
    if (!offer && !p->listening) { p->listening = 1; pthread_create(&thread, NULL, listen_, p); pthread_detach(thread); }
    pthread_create(&thread, NULL, describe, d); pthread_detach(thread);
    pthread_mutex_unlock(&lock);
    return 0;
}

EXPORT int rtcSetRemoteDescription(int pc, const char *sdp, const char *type) {
    pthread_mutex_lock(&lock);
    peer *p = findPeer(pc);
    const char *token = sdp ? strstr(sdp, "a=ice-ufrag:") : NULL;
    if (!p || !token || strncmp(sdp, "v=0", 3) || strspn(token + 12, "0123456789abcdef") < 32 ||
        !type || strcmp(type, p->offerer == 1 ? "answer" : "offer")) { pthread_mutex_unlock(&lock); return ERR_INVALID; }
    memcpy(p->remoteToken, token + 12, 32);
    for (const char *line = sdp; (line = strstr(line, "a=candidate:")); line++) parseCandidate(p, line);
    maybeDial(p);
    pthread_mutex_unlock(&lock);
    return 0;
}

EXPORT int rtcAddRemoteCandidate(int pc, const char *candidate, const char *mid) {
    (void)mid;
    pthread_mutex_lock(&lock);
    peer *p = findPeer(pc);
    if (!p || !candidate) { pthread_mutex_unlock(&lock); return ERR_INVALID; }
    parseCandidate(p, candidate);
    maybeDial(p);
    pthread_mutex_unlock(&lock);
    return 0;
}

/* A channel made before the link is up is announced when it connects. */
EXPORT int rtcCreateDataChannel(int pc, const char *label) {
    pthread_mutex_lock(&lock);
    peer *p = findPeer(pc);
    if (!p || !label || strlen(label) >= 256) { pthread_mutex_unlock(&lock); return ERR_INVALID; }
    channel *c = calloc(1, sizeof(channel));
    c->pc = pc; snprintf(c->label, sizeof c->label, "%s", label);
    int id = c->id = add(c, 'c');
    if (id > 0 && p->connected) announce(p, c);
    pthread_mutex_unlock(&lock);
    return id;
}

EXPORT int rtcGetDataChannelLabel(int dc, char *buffer, int size) {
    pthread_mutex_lock(&lock);
    channel *c = findChannel(dc);
    int length = c ? (int)strlen(c->label) + 1 : ERR_INVALID;
    if (c && (!buffer || size < length)) length = ERR_TOO_SMALL;
    else if (c) memcpy(buffer, c->label, length);
    pthread_mutex_unlock(&lock);
    return length;
}

EXPORT int rtcGetSelectedCandidatePair(int pc, char *local, int localSize, char *remote, int remoteSize) {
    pthread_mutex_lock(&lock);
    peer *p = findPeer(pc);
    int result = !p ? ERR_INVALID : !p->connected ? ERR_NOT_AVAIL : 0;
    if (!result) {
        struct sockaddr_in mine, theirs; socklen_t a = sizeof mine, b = sizeof theirs;
        getsockname(p->fd, (struct sockaddr *)&mine, &a); getpeername(p->fd, (struct sockaddr *)&theirs, &b);
        int l = snprintf(local, localSize, "a=candidate:1 1 TCP 2122260223 127.0.0.1 %d typ host", ntohs(mine.sin_port));
        int r = snprintf(remote, remoteSize, "a=candidate:1 1 TCP 2122260223 127.0.0.1 %d typ host", ntohs(theirs.sin_port));
        result = l >= localSize || r >= remoteSize ? ERR_TOO_SMALL : (l > r ? l : r) + 1;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

EXPORT int rtcGetBufferedAmount(int dc) {
    pthread_mutex_lock(&lock);
    channel *c = findChannel(dc);
    int amount = c ? (int)c->buffered : ERR_INVALID;
    pthread_mutex_unlock(&lock);
    return amount;
}

EXPORT int rtcSendMessage(int dc, const char *data, int size) {
    pthread_mutex_lock(&lock);
    channel *c = findChannel(dc);
    peer *p = c ? objects[c->pc] : NULL;
    int result = !c || size < 0 || (size && !data) ? ERR_INVALID : !c->open || c->closed || !p->connected || p->deleted ? ERR_FAILURE
        : size > p->maxMessage ? ERR_TOO_SMALL : 0;
    if (!result) enqueue(p, c, FRAME_DATA, c->stream, data, (uint32_t)size);
    pthread_mutex_unlock(&lock);
    return result;
}

EXPORT char rtcIsOpen(int dc) {
    pthread_mutex_lock(&lock);
    channel *c = findChannel(dc);
    char open = c && c->open && !c->closed;
    pthread_mutex_unlock(&lock);
    return open;
}
