/*
 * Stand-in for winscard.dll: the PC/SC reader and the payment terminal (card reader and PIN pad)
 * behind it, which these machines do not have. It exports the six PC/SC calls that
 * USBSendDataUtil declares, with the parameter types that its C# declares, and answers the
 * terminal's framed commands from state kept in memory for the process. Built by
 * stubs/winscard.targets with gcc as a file named winscard.dll beside the program.
 *
 * The cipher is no real DES: each 8-byte block is XORed with the key's first 8 bytes.
 */
#include <string.h>
#include <time.h>

/* The stand-in's own test card and the keypad's fixed PIN. */
#define CARD_PAN "4000123412341234"
#define CARD_EXPIRY "2812"
#define CARD_EXPIRY_DATE "281231"
#define CARD_TRACK2 "4000123412341234D2812201000000000000"
#define CARD_AID "A0000000031010"
#define CARD_KEY "1122334455667788"
#define KEYPAD_PIN "1234"

#define DEVICE_SN "SN0000000001"
#define DEVICE_FIRMWARE "V1.0.0"
#define READER_NAME "Payment Terminal Stand-in 0"

#define OK 0x3030
#define NOT_EXIST 0x3031
#define FAILED 0x3036
#define TOO_LONG 0x3033
#define SCARD_E_INVALID_PARAMETER ((int)0x80100004)
#define SCARD_E_INSUFFICIENT_BUFFER ((int)0x80100008)

typedef struct { int n; unsigned char b[512]; } buf;
typedef struct { int len; unsigned char v[24]; } key;
typedef struct { int len; unsigned char v[512]; } record;

static buf ksn, bluetooth_name, title, date_time;
static unsigned char joined[2048];
static int joined_len;
static buf emv[32];
static int emv_count;
static key master[256], pin_key[256], mac_key[256], track_key[256], protect;
static struct { key k; unsigned char ksn[10]; } slot[16];
static record aid[16], ca[16];
static int aid_count, ca_count;
static unsigned int counter;
static int card_type;

static int hex(const char *s, unsigned char *o)
{
	int n = 0;
	for (; s[0] && s[1]; s += 2) {
		unsigned int v = 0;
		for (int i = 0; i < 2; i++)
			v = v * 16 + (s[i] <= '9' ? s[i] - '0' : (s[i] | 0x20) - 'a' + 10);
		o[n++] = v;
	}
	return n;
}

/* Decimal digits written as hex ("0012" is twelve); -1 when a digit is not 0-9. */
static long long dec(const unsigned char *p, int n)
{
	long long v = 0;
	for (int i = 0; i < n; i++) {
		if ((p[i] >> 4) > 9 || (p[i] & 15) > 9)
			return -1;
		v = v * 100 + (p[i] >> 4) * 10 + (p[i] & 15);
	}
	return v;
}

/* Reads one TLV (a tag of one byte, or two when its low five bits are set; 81/82 lengths). */
static int tlv(const unsigned char *p, int n, int *tag, const unsigned char **val, int *len)
{
	int i = 1, l;
	if (n < 2)
		return -1;
	*tag = p[0];
	if ((p[0] & 0x1F) == 0x1F)
		*tag = *tag << 8 | p[i++];
	if (i >= n)
		return -1;
	l = p[i++];
	if (l == 0x81 && i < n)
		l = p[i++];
	else if (l == 0x82 && i + 1 < n) {
		l = p[i] << 8 | p[i + 1];
		i += 2;
	} else if (l > 0x80)
		return -1;
	if (i + l > n)
		return -1;
	*val = p + i;
	*len = l;
	return i + l;
}

static int tag_size(const unsigned char *p, int n)
{
	return (p[0] & 0x1F) == 0x1F && n > 1 ? 2 : 1;
}

static const unsigned char *get(const unsigned char *p, int n, int tag, int *len)
{
	int t, c;
	const unsigned char *v;
	*len = 0;
	while ((c = tlv(p, n, &t, &v, len)) > 0) {
		if (t == tag)
			return v;
		p += c;
		n -= c;
	}
	*len = 0;
	return NULL;
}

/* The decimal value of a tag, -1 when it is missing or not decimal. */
static long long dec_of(const unsigned char *d, int n, int tag)
{
	int l;
	const unsigned char *v = get(d, n, tag, &l);
	return v ? dec(v, l) : -1;
}

static void put(buf *o, int tag, const unsigned char *v, int len)
{
	if (o->n + len + 4 > (int)sizeof o->b)
		return;
	if (tag > 0xFF)
		o->b[o->n++] = tag >> 8;
	o->b[o->n++] = tag;
	if (len > 127)
		o->b[o->n++] = 0x81;
	o->b[o->n++] = len;
	memcpy(o->b + o->n, v, len);
	o->n += len;
}

static void put_byte(buf *o, int tag, int v)
{
	unsigned char b = v;
	put(o, tag, &b, 1);
}

static void put_hex(buf *o, int tag, const char *s)
{
	unsigned char b[64];
	put(o, tag, b, hex(s, b));
}

static void random_bytes(unsigned char *o, int n)
{
	unsigned int s = ++counter;
	for (int i = 0; i < n; i++) {
		s = s * 1103515245u + 12345u;
		o[i] = s >> 16;
	}
}

/* XOR with the key's first 8 bytes, zero-padded to whole blocks; modes 11/81 encrypt and 10/80
 * decrypt chained with the IV, any other mode works block by block. Returns the output size. */
static int cipher(const key *k, const unsigned char *in, int n, const unsigned char *iv, int mode,
		unsigned char *out)
{
	unsigned char chain[8] = {0};
	int len = (n + 7) / 8 * 8;
	if (iv)
		memcpy(chain, iv, 8);
	for (int i = 0; i < len; i += 8)
		for (int j = 0; j < 8; j++) {
			unsigned char p = i + j < n ? in[i + j] : 0, c = p ^ k->v[j];
			if (mode == 0x11 || mode == 0x81)
				chain[j] = c ^= chain[j];
			else if (mode == 0x10 || mode == 0x80) {
				c ^= chain[j];
				chain[j] = p;
			}
			out[i + j] = c;
		}
	return len;
}

static void kcv(const key *k, unsigned char *out)
{
	unsigned char zero[8] = {0}, block[8];
	cipher(k, zero, 8, NULL, 0, block);
	memcpy(out, block, 4);
}

static void mac(const key *k, const unsigned char *in, int n, unsigned char *out)
{
	unsigned char enc[512];
	int len = cipher(k, in, n, NULL, 0x11, enc);
	memcpy(out, enc + len - 8, 8);
}

/* Splits key-and-check-value into k; 0 when the key is 8, 16 or 24 bytes and the check value
 * starts its KCV. An empty value leaves k as it was. */
static int load_key(key *k, const unsigned char *v, int n, int cv_len)
{
	key next;
	unsigned char check[4];
	if (n == 0)
		return 0;
	next.len = n - cv_len;
	if (cv_len < 0 || cv_len > 4 || (next.len != 8 && next.len != 16 && next.len != 24))
		return -1;
	memcpy(next.v, v, next.len);
	kcv(&next, check);
	if (memcmp(check, v + next.len, cv_len) != 0)
		return -1;
	*k = next;
	return 0;
}

/* A DUKPT slot 11-15 uses its key, any other index its PIN key; NULL when none is loaded. */
static key *pin_key_of(const unsigned char *index, int n)
{
	if (n != 1)
		return NULL;
	if (index[0] >= 11 && index[0] <= 15)
		return slot[index[0]].k.len ? &slot[index[0]].k : NULL;
	return pin_key[index[0]].len ? &pin_key[index[0]] : NULL;
}

/* ISO 9564 format 0: the PIN field XOR the PAN field (12 digits left of the check digit). */
static int pin_block(buf *o, const key *k, const unsigned char *pan, int pan_len)
{
	char digits[40], field[17] = "0000000000000000";
	unsigned char block[8], pan_field[8], out[8];
	int n = 0, pin_len = strlen(KEYPAD_PIN);
	if (!k)
		return NOT_EXIST;
	for (int i = 0; i < pan_len * 2 && n < 39; i++) {
		int d = i % 2 ? pan[i / 2] & 15 : pan[i / 2] >> 4;
		if (d <= 9)
			digits[n++] = '0' + d;
	}
	if (n >= 13)
		memcpy(field + 4, digits + n - 13, 12);
	hex(field, pan_field);
	block[0] = pin_len;
	memset(block + 1, 0xFF, 7);
	hex(KEYPAD_PIN "F", block + 1);
	for (int i = 0; i < 8; i++)
		block[i] ^= pan_field[i];
	cipher(k, block, 8, NULL, 0, out);
	put(o, 0x01, out, 8);
	return OK;
}

static const unsigned char *record_aid(const record *r, int *len)
{
	return r->len > 1 ? get(r->v + 1, r->len - 1, 0x9F06, len) : NULL;
}

static int store_record(record *list, int *count, const unsigned char *v, int n)
{
	if (*count >= 16 || n > (int)sizeof list->v)
		return TOO_LONG;
	list[*count].len = n;
	memcpy(list[*count].v, v, n);
	(*count)++;
	return OK;
}

/* 1C05 and 1C08: the card's EMV data, with the request's 9A 9F02 9F03 9C. */
static int card_data(buf *o, const unsigned char *d, int n)
{
	buf out = {0};
	const unsigned char *request, *v;
	unsigned char b[16], cryptogram[8], card_aid[7];
	key card = {8, {0}};
	int request_len, l, amount_len = 0, found = !aid_count;
	int tags[] = {0x9A, 0x9F02, 0x9F03, 0x9C};
	request = get(d, n, 0x01, &request_len);
	hex(CARD_AID, card_aid);
	for (int i = 0; i < aid_count; i++)
		if ((v = record_aid(&aid[i], &l)) && l == 7 && memcmp(v, card_aid, 7) == 0)
			found = 1;
	/* None of the loaded AIDs is the card's: the card has no application to select. */
	if (!found) {
		put_hex(&out, 0xDF57, "6A82");
		put(o, 0x01, out.b, out.n);
		return OK;
	}
	put_hex(&out, 0x57, CARD_TRACK2);
	put_hex(&out, 0x5A, CARD_PAN);
	put_hex(&out, 0x5F24, CARD_EXPIRY_DATE);
	put_byte(&out, 0x5F34, 0x01);
	for (int i = 0; i < 4; i++)
		if ((v = get(request, request_len, tags[i], &l)))
			put(&out, tags[i], v, l);
	if ((v = get(request, request_len, 0x9F02, &l)) && l <= 8)
		memcpy(b, v, amount_len = l);
	if ((v = get(request, request_len, 0x9A, &l)) && l <= 8)
		memcpy(b + amount_len, v, l);
	else
		l = 0;
	hex(CARD_KEY, card.v);
	mac(&card, b, amount_len + l, cryptogram);
	put(&out, 0x9F26, cryptogram, 8);
	put_byte(&out, 0x9F27, 0x80);
	counter++;
	b[0] = counter >> 8;
	b[1] = counter;
	put(&out, 0x9F36, b, 2);
	random_bytes(b, 4);
	put(&out, 0x9F37, b, 4);
	put_hex(&out, 0x82, "3900");
	put_hex(&out, 0x95, "0000000000");
	put(&out, 0x9F06, card_aid, 7);
	put_byte(&out, 0xDF75, 0x00);
	put(o, 0x01, out.b, out.n);
	return OK;
}

static int command(int cmd, const unsigned char *d, int n, buf *o)
{
	const unsigned char *v, *w;
	unsigned char b[512];
	int l, m, i;
	long long index;
	key *k;

	switch (cmd) {
	case 0xF101:
		put(o, 0x01, (const unsigned char *)DEVICE_SN, strlen(DEVICE_SN));
		put(o, 0x0C, (const unsigned char *)DEVICE_FIRMWARE, strlen(DEVICE_FIRMWARE));
		put(o, 0x06, ksn.b, ksn.n);
		random_bytes(b, 8);
		put(o, 0x09, b, 8);
		put_byte(o, 0x04, 100);
		put_byte(o, 0x05, 0);
		return OK;
	case 0xF102:
	case 0xF103:
	case 0xF104:
	case 0xF105: {
		buf *target = cmd == 0xF102 ? &bluetooth_name : cmd == 0xF103 ? &title
			: cmd == 0xF104 ? &ksn : &date_time;
		v = get(d, n, 0x01, &l);
		if (l > (int)sizeof target->b)
			return TOO_LONG;
		memcpy(target->b, v, l);
		target->n = l;
		return OK;
	}
	case 0xF106:
		if (date_time.n)
			put(o, 0x01, date_time.b, date_time.n);
		else {
			char now[16];
			time_t t = time(NULL);
			strftime(now, sizeof now, "%Y%m%d%H%M%S", localtime(&t));
			put_hex(o, 0x01, now);
		}
		return OK;

	case 0x1C02: {
		const unsigned char *p = get(d, n, 0x01, &m);
		int t, c;
		while ((c = tlv(p, m, &t, &v, &l)) > 0) {
			for (i = 0; i < emv_count && memcmp(emv[i].b, p, tag_size(p, c)) != 0; i++)
				;
			if ((i == emv_count && emv_count == 32) || c > (int)sizeof emv[i].b)
				return TOO_LONG;
			emv_count += i == emv_count;
			memcpy(emv[i].b, p, c);
			emv[i].n = c;
			p += c;
			m -= c;
		}
		put_byte(o, 0x01, emv_count);
		return OK;
	}
	case 0x1C01: {
		buf found = {0};
		const unsigned char *p = get(d, n, 0x01, &m);
		while (m > 0) {
			int size = tag_size(p, m);
			for (i = 0; i < emv_count; i++)
				if (memcmp(emv[i].b, p, size) == 0 && found.n + emv[i].n <= 240) {
					memcpy(found.b + found.n, emv[i].b, emv[i].n);
					found.n += emv[i].n;
				}
			p += size;
			m -= size;
		}
		if (!found.n)
			return NOT_EXIST;
		put(o, 0x01, found.b, found.n);
		return OK;
	}

	case 0x1E03:
		v = get(d, n, 0x01, &l);
		index = dec_of(d, n, 0x03);
		if (index < 0 || index > 99)
			return FAILED;
		return load_key(&master[index], v, l, dec_of(d, n, 0x02)) ? FAILED : OK;
	case 0x1C11:
		v = get(d, n, 0x01, &l);
		return load_key(&protect, v, l, dec_of(d, n, 0x02)) ? FAILED : OK;
	case 0x1E04: {
		key next[3];
		key *targets[3];
		index = dec_of(d, n, 0x05);
		if (index < 0 || index > 99)
			return FAILED;
		targets[0] = &pin_key[index];
		targets[1] = &mac_key[index];
		targets[2] = &track_key[index];
		for (i = 0; i < 3; i++) {
			next[i] = *targets[i];
			v = get(d, n, i + 1, &l);
			if (load_key(&next[i], v, l, dec_of(d, n, 0x04)))
				return FAILED;
		}
		for (i = 0; i < 3; i++)
			*targets[i] = next[i];
		return OK;
	}
	case 0x1C10:
		v = get(d, n, 0x01, &l);
		kcv(&protect, b);
		return protect.len && l <= 4 && memcmp(v, b, l) == 0 ? OK : FAILED;

	case 0x1E27: {
		key *tables[] = {master, pin_key, mac_key, track_key};
		v = get(d, n, 0x01, &l);
		w = get(d, n, 0x02, &m);
		if (l != 1 || m != 1 || w[0] > 3 || !tables[w[0]][v[0]].len)
			return NOT_EXIST;
		kcv(&tables[w[0]][v[0]], b);
		put(o, 0x01, b, 4);
		return OK;
	}
	case 0x1E05:
		v = get(d, n, 0x01, &l);
		index = dec_of(d, n, 0x03);
		if (index < 0 || index > 99 || !mac_key[index].len || l > 500)
			return NOT_EXIST;
		mac(&mac_key[index], v, l, b);
		put(o, 0x01, b, 8);
		return OK;
	case 0x1E02:
	case 0xD203: {
		const unsigned char *at = get(d, n, cmd == 0x1E02 ? 0x02 : 0x01, &i);
		const unsigned char *mode = get(d, n, cmd == 0x1E02 ? 0x04 : 0x05, &m);
		index = i == 1 ? at[0] : 0;
		k = cmd == 0x1E02 ? &track_key[index] : index >= 11 && index <= 15 ? &slot[index].k : NULL;
		v = get(d, n, cmd == 0x1E02 ? 0x01 : 0x03, &l);
		if (i != 1 || !k || !k->len || l > 240 || m != 1)
			return NOT_EXIST;
		w = get(d, n, cmd == 0x1E02 ? 0x03 : 0x04, &m);
		l = cipher(k, v, l, m == 8 ? w : NULL, mode[0], b);
		put(o, 0x01, b, l);
		return OK;
	}

	case 0xD121: {
		int mask, type;
		v = get(d, n, 0x01, &l);
		mask = l ? v[0] : 0;
		type = mask & 1 ? 1 : mask & 2 ? 2 : mask & 4 ? 3 : 0;
		if (!type)
			return 0x3037;
		card_type = type;
		put_byte(o, 0x01, type);
		if (type == 2)
			put_hex(o, 0x02, dec_of(d, n, 0x03) <= 10000 ? "9000" : "9099");
		return OK;
	}
	case 0xD122:
		put_byte(o, 0x01, 0);
		put_byte(o, 0x02, 0);
		random_bytes(b, 8);
		put(o, 0x04, b, 8);
		put_hex(o, 0x05, CARD_PAN);
		put_hex(o, 0x06, CARD_EXPIRY);
		put_byte(o, 0x08, 1);
		put_hex(o, 0x0A, CARD_TRACK2);
		put(o, 0x0B, b, 0);
		return OK;
	case 0x1E21:
		/* Tag 02 tells a swiped card (01) from a chip card (00); it must be the card read. */
		w = get(d, n, 0x02, &m);
		if (m != 1 || (w[0] == 1) != (card_type == 1))
			return FAILED;
		v = get(d, n, 0x08, &l);
		hex(CARD_PAN, b);
		return pin_block(o, pin_key_of(v, l), b, strlen(CARD_PAN) / 2);
	case 0x1E29:
		v = get(d, n, 0x06, &l);
		w = get(d, n, 0x02, &m);
		return pin_block(o, pin_key_of(v, l), w, m);
	case 0xD206:
		v = get(d, n, 0x04, &l);
		return pin_block(o, pin_key_of(v, l), NULL, 0);
	case 0x1C05:
	case 0x1C08:
		return card_data(o, d, n);
	case 0x1C06: {
		buf inner = {0};
		v = get(d, n, 0x01, &l);
		w = get(v, l, 0x8A, &m);
		if (w)
			put(o, 0x02, w, m);
		put_byte(&inner, 0xDF75, !l ? 0x00 : w && m == 2 && w[0] == 0x30 && w[1] == 0x30 ? 0x01 : 0x02);
		put(o, 0x01, inner.b, inner.n);
		return OK;
	}

	case 0x1E28:
		v = get(d, n, 0x01, &l);
		w = get(d, n, 0x02, &m);
		if (l != 1 || (v[0] != 1 && v[0] != 2))
			return FAILED;
		return v[0] == 1 ? store_record(aid, &aid_count, w, m) : store_record(ca, &ca_count, w, m);
	case 0x1E25: {
		record next;
		const unsigned char *id;
		int id_len, other_len;
		v = get(d, n, 0x01, &l);
		if (l > (int)sizeof next.v)
			return TOO_LONG;
		next.len = l;
		memcpy(next.v, v, l);
		id = record_aid(&next, &id_len);
		for (i = 0; i < aid_count; i++) {
			w = record_aid(&aid[i], &other_len);
			if (id && w && id_len == other_len && memcmp(id, w, id_len) == 0)
				break;
		}
		if (i < aid_count)
			aid[i] = next;
		else if (store_record(aid, &aid_count, v, l) != OK)
			return TOO_LONG;
		put_byte(o, 0x01, aid_count);
		return OK;
	}
	case 0x1E26:
		put_byte(o, 0x01, aid_count);
		aid_count = 0;
		return OK;

	case 0xD200:
	case 0xD207:
	case 0xD205:
	case 0xD201:
	case 0xD202:
	case 0xD204:
		v = get(d, n, 0x01, &l);
		if (l != 1 || v[0] < 11 || v[0] > 15)
			return NOT_EXIST;
		i = v[0];
		if (cmd == 0xD200 || cmd == 0xD207) {
			v = get(d, n, 0x02, &l);
			w = get(d, n, 0x03, &m);
			if (l != 16 || m != 10)
				return FAILED;
			slot[i].k.len = 16;
			memcpy(slot[i].k.v, v, 16);
			memcpy(slot[i].ksn, w, 10);
			return OK;
		}
		if (cmd == 0xD202) {
			put_byte(o, 0x01, slot[i].k.len ? 1 : 0);
			return OK;
		}
		if (!slot[i].k.len)
			return NOT_EXIST;
		if (cmd == 0xD205) {
			w = get(d, n, 0x02, &m);
			if (m != 10)
				return FAILED;
			memcpy(slot[i].ksn, w, 10);
			return OK;
		}
		if (cmd == 0xD204) {
			unsigned char *s = slot[i].ksn;
			unsigned int c = ((s[7] & 0x1F) << 16 | s[8] << 8 | s[9]) + 1;
			s[7] = (s[7] & 0xE0) | ((c >> 16) & 0x1F);
			s[8] = c >> 8;
			s[9] = c;
		}
		put(o, 0x01, slot[i].ksn, 10);
		return OK;
	}
	return NOT_EXIST;
}

/* Builds the reply at the start of out: 4146, length, 4F, command, serial 00, status, body, 03, LRC. */
static int reply(int cmd, int status, const buf *body, unsigned char *out, int *out_len)
{
	int len = 6 + body->n, lrc = 0;
	if (4 + len + 2 > *out_len)
		return SCARD_E_INSUFFICIENT_BUFFER;
	memset(out, 0, *out_len);
	out[0] = 0x41;
	out[1] = 0x46;
	out[2] = (len / 1000 % 10) << 4 | len / 100 % 10;
	out[3] = (len / 10 % 10) << 4 | len % 10;
	out[4] = 0x4F;
	out[5] = cmd >> 8;
	out[6] = cmd;
	out[7] = 0x00;
	out[8] = status >> 8;
	out[9] = status;
	memcpy(out + 10, body->b, body->n);
	out[4 + len] = 0x03;
	for (int i = 2; i < 4 + len; i++)
		lrc ^= out[i];
	out[5 + len] = lrc;
	*out_len = 6 + len;
	return 0;
}

/* A packet: 4146, length (decimal digits, bytes from 2F to the end of the data), 2F, command,
 * serial, TLV data, 03, LRC (XOR of the length through the data). */
static int packet(const unsigned char *p, int n, unsigned char *out, int *out_len)
{
	buf body = {0};
	long long len = n >= 4 ? dec(p + 2, 2) : -1;
	int lrc = 0, status, cmd;
	if (len < 4 || p[0] != 0x41 || p[1] != 0x46 || n != 4 + len + 2 || p[4] != 0x2F
			|| p[4 + len] != 0x03)
		return SCARD_E_INVALID_PARAMETER;
	for (int i = 2; i < 4 + len; i++)
		lrc ^= p[i];
	if (lrc != p[5 + len])
		return SCARD_E_INVALID_PARAMETER;
	cmd = p[5] << 8 | p[6];
	status = command(cmd, p + 8, len - 4, &body);
	if (status != OK)
		body.n = 0;
	return reply(cmd, status, &body, out, out_len);
}

int SCardEstablishContext(int scope, void *reserved1, void *reserved2, void **context)
{
	*context = (void *)1;
	return 0;
}

int SCardListReaders(void *context, const char *groups, unsigned char *readers, int *size)
{
	int need = sizeof READER_NAME + 1;
	if (readers) {
		if (*size < need)
			return SCARD_E_INSUFFICIENT_BUFFER;
		memcpy(readers, READER_NAME, sizeof READER_NAME);
		readers[sizeof READER_NAME] = 0;
	}
	*size = need;
	return 0;
}

int SCardConnect(void *context, const char *reader, int share_mode, int protocols, void **card,
		int *active_protocol)
{
	*card = (void *)2;
	*active_protocol = 1;
	return 0;
}

/* Frames: 8088FFFF + length (1 byte, or 2 past 255) + packet, or 8088FF + piece number + length +
 * piece, joined until the packet's own length is reached; earlier pieces get an empty success. */
int SCardTransmit(void *card, void *send_pci, const unsigned char *in, int n, void *recv_pci,
		unsigned char *out, int *out_len)
{
	buf empty = {0};
	if (n < 5 || in[0] != 0x80 || in[1] != 0x88 || in[2] != 0xFF)
		return SCARD_E_INVALID_PARAMETER;
	if (in[3] == 0xFF) {
		joined_len = 0;
		if (n == 5 + in[4])
			return packet(in + 5, in[4], out, out_len);
		if (n >= 6 && n == 6 + (in[4] << 8 | in[5]))
			return packet(in + 6, n - 6, out, out_len);
		return SCARD_E_INVALID_PARAMETER;
	}
	if (n != 5 + in[4] || joined_len + in[4] > (int)sizeof joined)
		return SCARD_E_INVALID_PARAMETER;
	memcpy(joined + joined_len, in + 5, in[4]);
	joined_len += in[4];
	if (joined_len < 7)
		return SCARD_E_INVALID_PARAMETER;
	if (joined_len < 6 + dec(joined + 2, 2))
		return reply(joined[5] << 8 | joined[6], OK, &empty, out, out_len);
	n = joined_len;
	joined_len = 0;
	return packet(joined, n, out, out_len);
}

int SCardDisconnect(void *card, int disposition)
{
	return 0;
}

int SCardReleaseContext(void *context)
{
	return 0;
}
