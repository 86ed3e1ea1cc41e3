/* Stands in for the native Selnenia.Crypto.EC.dll that Selnenia.Crypto.EcP256 calls: P-256 keys and key exchange over OpenSSL libcrypto. */
#include <string.h>
#include <openssl/bn.h>
#include <openssl/ec.h>
#include <openssl/obj_mac.h>
#include <openssl/sha.h>

#define PUB_SIZE 65   /* uncompressed point: 04 || X || Y */
#define PRIV_SIZE 32
#define NONCE_SIZE 32
#define MSG_SIZE 65   /* the sender's one-time public point */
#define SECRET_SIZE 32

typedef struct {
  int public_key_size, private_key_size, nonce_size, message_size, shared_secret_size;
} ec_params;

void ec_p256_get_params(ec_params *p) {
  p->public_key_size = PUB_SIZE;
  p->private_key_size = PRIV_SIZE;
  p->nonce_size = NONCE_SIZE;
  p->message_size = MSG_SIZE;
  p->shared_secret_size = SECRET_SIZE;
}

/* bytes -> scalar in [1, n-1]; a zero or out-of-range value is replaced by a random one */
static BIGNUM *scalar(const EC_GROUP *g, const unsigned char *b, BN_CTX *ctx) {
  const BIGNUM *n = EC_GROUP_get0_order(g);
  BIGNUM *k = BN_bin2bn(b, PRIV_SIZE, NULL);
  if (k && !BN_nnmod(k, k, n, ctx)) { BN_free(k); return NULL; }
  while (k && BN_is_zero(k))
    if (!BN_rand_range(k, n)) { BN_free(k); return NULL; }
  return k;
}

/* shared secret = SHA-256 of the X coordinate of k * P */
static int derive(const EC_GROUP *g, const BIGNUM *k, const EC_POINT *p, unsigned char *secret, BN_CTX *ctx) {
  unsigned char buf[PUB_SIZE];
  int ok = 0;
  EC_POINT *s = EC_POINT_new(g);
  if (s && EC_POINT_mul(g, s, NULL, p, k, ctx) && !EC_POINT_is_at_infinity(g, s)
      && EC_POINT_point2oct(g, s, POINT_CONVERSION_UNCOMPRESSED, buf, sizeof buf, ctx) == PUB_SIZE) {
    SHA256(buf + 1, 32, secret);
    ok = 1;
  }
  EC_POINT_free(s);
  return ok;
}

void ec_p256_generate_key(unsigned char *private_key, unsigned char *public_key) {
  EC_GROUP *g = EC_GROUP_new_by_curve_name(NID_X9_62_prime256v1);
  BN_CTX *ctx = BN_CTX_new();
  BIGNUM *d = scalar(g, private_key, ctx);
  EC_POINT *q = EC_POINT_new(g);
  memset(public_key, 0, PUB_SIZE);
  if (d && q && EC_POINT_mul(g, q, d, NULL, NULL, ctx)) {
    BN_bn2binpad(d, private_key, PRIV_SIZE);
    EC_POINT_point2oct(g, q, POINT_CONVERSION_UNCOMPRESSED, public_key, PUB_SIZE, ctx);
  }
  EC_POINT_free(q); BN_clear_free(d); BN_CTX_free(ctx); EC_GROUP_free(g);
}

void ec_p256_encrypt(const unsigned char *public_key, const unsigned char *nonce,
                     unsigned char *shared_secret, unsigned char *message) {
  EC_GROUP *g = EC_GROUP_new_by_curve_name(NID_X9_62_prime256v1);
  BN_CTX *ctx = BN_CTX_new();
  BIGNUM *k = scalar(g, nonce, ctx);
  EC_POINT *p = EC_POINT_new(g), *r = EC_POINT_new(g);
  memset(shared_secret, 0, SECRET_SIZE);
  memset(message, 0, MSG_SIZE);
  if (k && p && r && EC_POINT_oct2point(g, p, public_key, PUB_SIZE, ctx)
      && EC_POINT_mul(g, r, k, NULL, NULL, ctx) && derive(g, k, p, shared_secret, ctx))
    EC_POINT_point2oct(g, r, POINT_CONVERSION_UNCOMPRESSED, message, MSG_SIZE, ctx);
  EC_POINT_free(p); EC_POINT_free(r); BN_clear_free(k); BN_CTX_free(ctx); EC_GROUP_free(g);
}

void ec_p256_decrypt(const unsigned char *private_key, const unsigned char *message,
                     unsigned char *shared_secret) {
  EC_GROUP *g = EC_GROUP_new_by_curve_name(NID_X9_62_prime256v1);
  BN_CTX *ctx = BN_CTX_new();
  BIGNUM *d = BN_bin2bn(private_key, PRIV_SIZE, NULL);
  EC_POINT *m = EC_POINT_new(g);
  memset(shared_secret, 0, SECRET_SIZE);
  if (d && m && !BN_is_zero(d) && EC_POINT_oct2point(g, m, message, MSG_SIZE, ctx))
    derive(g, d, m, shared_secret, ctx);
  EC_POINT_free(m); BN_clear_free(d); BN_CTX_free(ctx); EC_GROUP_free(g);
}
